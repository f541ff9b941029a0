using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;
using Microsoft.Win32;

namespace DalnoDex.Desktop.Views;

public partial class Dcv2Window : Window
{
    /// <summary>
    /// Set only in the constructor; every handler below works through this view model.
    /// </summary>
    private readonly Dcv2ViewModel _vm;

    public Dcv2Window(Dcv2ViewModel vm)
    {
        _vm = vm;
        // DataContext is assigned before InitializeComponent so the XAML bindings resolve against
        // the view model as the tree is built.
        DataContext = vm;
        InitializeComponent();

        // 윈도우 내 전용 ModalHost 등록 — MessageBox 를 대체하는
        // 오버레이 기반 대화상자가 이 창 안에서만 뜨도록.
        DialogService.Instance.RegisterHost(this);

        Loaded += OnWindowLoaded;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Runs after the window is loaded, so the view model starts only once the visual tree
        // exists.
        await _vm.InitializeAsync();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // 폴리곤 창 크기 = 메인 창의 2/3 로 동적 세팅.
        //   부모 창이 있고 크기가 잡혀 있을 때만 적용하며, MinWidth/MinHeight 아래로는 줄이지 않는다.
        if (Owner is { ActualWidth: > 0, ActualHeight: > 0 } parent)
        {
            // Worked example: an 1200×900 owner gives 800×600, unless MinWidth or MinHeight is
            // larger.
            Width = Math.Max(MinWidth, parent.ActualWidth * 2.0 / 3.0);
            Height = Math.Max(MinHeight, parent.ActualHeight * 2.0 / 3.0);
        }
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // 전광판이 표출할 수 있는 포맷을 기본 필터로 둔다.
        var dlg = new OpenFileDialog
        {
            Title = "전광판에 보낼 파일 선택",
            Filter = "전광판이 표출할 수 있는 파일|*.gif;*.jpg;*.jpeg;*.mjpeg;*.mjpg|모든 파일|*.*",
            CheckFileExists = true,
        };
        // 파일 선택창은 데이터 디렉터리가 있으면 그 디렉터리를 기본으로 연다.
        var dataDir = AppPaths.DataDir;
        if (Directory.Exists(dataDir))
            dlg.InitialDirectory = dataDir;
        // ShowDialog returns bool?; only true means a file was chosen, so a cancel leaves
        // SelectedFilePath as it was.
        if (dlg.ShowDialog(this) == true)
        {
            _vm.SelectedFilePath = dlg.FileName;
        }
    }

    // 아이템 더블클릭 = 재생
    private void OnItemsDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        if (sender is not DataGrid grid)
            return;
        // 더블클릭된 위치가 DataGridRow 인지 확인 (헤더 클릭 시 무시)
        if (e.OriginalSource is not DependencyObject src)
            return;
        // Returns the row that holds the clicked element, or null when the click landed outside
        // any row.
        var row = ItemsControl.ContainerFromElement(grid, src) as DataGridRow;
        if (row is null)
            return;
        // No parameter is passed; the row check only decides whether the command runs.
        _vm.PlayCommand.Execute(null);
    }

    // 재생목록 내 LED표출시간 편집 — 포커스 시 자동 항목 선택.
    private void OnPlaylistDurationGotFocus(object sender, RoutedEventArgs e)
    {
        // sender(TextBox) 에서 ListBoxItem 조상을 찾아 IsSelected = true.
        var anc = sender as DependencyObject;
        if (anc is null)
            return;
        // With a null ItemsControl this finds the nearest item container of any list; the cast
        // yields null if that container is not a ListBoxItem.
        var item = ItemsControl.ContainerFromElement(null, anc) as ListBoxItem;
        if (item != null)
            item.IsSelected = true;
    }
}
