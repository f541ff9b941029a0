/*
 * Lets the user pick up to ten of 64 numbered images and sends them as a background schedule. Each
 * checkbox carries its image number in Tag. The checked and unchecked handlers keep the selection
 * set in step with the boxes, then rebuild the row of tag buttons from it in ascending order.
 * Clicking a tag button unchecks the matching checkbox, which removes the number through the
 * unchecked handler. Sending formats the set as three-digit numbers joined by spaces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalnoDex.Desktop.Helpers;
using DalnoDex.Desktop.Services;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Views;

public partial class BgScheduleWindow : Window
{
    private readonly MessageService _messageService;
    private readonly ConnectionService _connectionService;
    /// <summary>
    /// Holds the checked image numbers; both the tag buttons and the sent list are built from this
    /// set.
    /// </summary>
    private readonly HashSet<int> _selected = new();

    public BgScheduleWindow(MessageService messageService, ConnectionService connectionService)
    {
        InitializeComponent();
        _messageService = messageService;
        _connectionService = connectionService;
        BuildCheckboxes();
    }

    private void BuildCheckboxes()
    {
        for (int i = 1; i <= 64; i++)
        {
            var cb = new CheckBox
            {
                Content = $"Img {i}",
                Tag = i,
                Width = 80,
                Margin = new Thickness(4),
                FontWeight = FontWeights.Normal
            };
            cb.Checked += OnImageChecked;
            cb.Unchecked += OnImageUnchecked;
            checkboxPane.Children.Add(cb);
        }
    }

    private void OnImageChecked(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.Tag is not int n) return;
        // Over the limit, unchecking the box raises Unchecked, which removes a number the set
        // never held and redraws the same tags.
        if (_selected.Count >= 10)
        {
            cb.IsChecked = false;
            MessageBox.Show("최대 10개까지 선택 가능합니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _selected.Add(n);
        RefreshTags();
    }

    private void OnImageUnchecked(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.Tag is not int n) return;
        _selected.Remove(n);
        RefreshTags();
    }

    private void RefreshTags()
    {
        tagPane.Children.Clear();
        foreach (var n in _selected.OrderBy(n => n))
        {
            var tag = new Button
            {
                Content = $"Img {n}",
                Tag = n,
                Margin = new Thickness(2),
                Width = 70
            };
            // The tag button changes only the checkbox; the set and the tag row are updated by the
            // resulting Unchecked event.
            tag.Click += (_, _) =>
            {
                foreach (var child in checkboxPane.Children)
                {
                    if (child is CheckBox cb && cb.Tag is int val && val == (int)tag.Tag)
                    {
                        cb.IsChecked = false;
                        break;
                    }
                }
            };
            tagPane.Children.Add(tag);
        }
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        if (_selected.Count == 0)
        {
            MessageBox.Show("이미지를 하나 이상 선택하세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Selections 12, 3 and 7 yield "003 007 012".
        var imgList = string.Join(" ", _selected.OrderBy(n => n).Select(n => $"{n:D3}"));
        await _messageService.SendCommandWithFallbackAsync(_connectionService,
            "H4", "20", imgList, loggingLabel: "배경스케줄");
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
