using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalnoDex.Desktop.Helpers;

/// <summary>PC SignalFilter CheckList — IsSelected 변경 시 필터 재평가; HasMatches는 선택 반영 전 목록에 해당 값이 있는지.</summary>
public sealed partial class FilterCheckItem : ObservableObject
{
    private readonly Action _onToggled;

    /// <summary>
    /// onToggled is called without a null check, so it must not be null.
    /// </summary>
    public FilterCheckItem(SignalFilter.Field field, int value, string label, Action onToggled)
    {
        Field = field;
        Value = value;
        Label = label;
        _onToggled = onToggled;
    }

    public SignalFilter.Field Field { get; }
    public int Value { get; }
    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Starts true, so an item counts as matching until a filter pass sets it.
    /// </summary>
    [ObservableProperty]
    private bool _hasMatches = true;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, whether the user or
    /// code set it.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _onToggled();
}
