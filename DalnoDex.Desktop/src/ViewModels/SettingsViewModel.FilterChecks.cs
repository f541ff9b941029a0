using System.Collections.ObjectModel;
using DalnoDex.Desktop.Helpers;

namespace DalnoDex.Desktop.ViewModels;

public partial class SettingsViewModel
{
    /// <summary>신호 필터 창이 그리는 차원별 체크 목록 (ChecksOf가 돌려주는 바로 그 컬렉션들).</summary>
    public IReadOnlyDictionary<SignalFilter.Field, ObservableCollection<FilterCheckItem>> FilterChecks => _filterChecks;
}
