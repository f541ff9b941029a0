/*
 * Shows modal dialogs (alert, confirm, save/discard/cancel, multi-choice, progress) and
 * self-dismissing toasts inside registered windows, by filling named elements of each window
 * instead of opening new OS windows. Each public call moves to the application dispatcher, picks
 * the active registered window's host (or the first one), sets the title, message and buttons,
 * then fades in the overlay. A button, an overlay click, Escape or the window closing completes a
 * TaskCompletionSource that the caller awaits. Only one dialog can be open across all hosts,
 * because _isDialogOpen, _tcs and _activeDialogHost are shared; a request made while one is open
 * resolves at once as cancelled. Windows must be registered before anything appears, and with no
 * host each call returns its cancel value or does nothing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DalnoDex.Desktop.Services
{
    /// <summary>
    /// Modern themed modal dialog + toast notification service.
    /// </summary>
    public sealed class DialogService : IDialogService
    {
        /// <summary>
        /// Single shared instance, so the state fields below are shared by every window registered
        /// with it.
        /// </summary>
        public static DialogService Instance { get; } = new();

        /// <summary>
        /// Holds the named elements of one registered window. RegisterHost casts each FindName
        /// result, so an element of another type throws InvalidCastException there, and a missing
        /// DialogOverlay throws as soon as its handlers are attached.
        /// </summary>
        private sealed class DialogHost
        {
            public required Window Window { get; init; }
            public required Border Overlay { get; init; }
            public required Border DialogCard { get; init; }
            public required TextBlock TitleBlock { get; init; }
            public required TextBlock MessageBlock { get; init; }
            public required StackPanel ButtonPanel { get; init; }
            public required StackPanel ToastContainer { get; init; }
        }

        /// <summary>
        /// Order matters: CurrentHost falls back to the first entry when no registered window is
        /// active.
        /// </summary>
        private readonly List<DialogHost> _hosts = [];
        /// <summary>
        /// Host that ShowDialog last used. HideDialog and UpdateProgressMessage act on it rather
        /// than on CurrentHost, and HideDialog does not clear it.
        /// </summary>
        private DialogHost? _activeDialogHost;
        /// <summary>
        /// Completion source of the open dialog. Every dismissal path completes it with Cancel. It
        /// is not reset after completion, which is why every completion uses TrySetResult, so a
        /// second completion does nothing.
        /// </summary>
        private TaskCompletionSource<ConfirmResult>? _tcs;
        /// <summary>
        /// Set by ShowDialog and cleared by HideDialog; the Show methods check it so that a second
        /// dialog never replaces one that is open.
        /// </summary>
        private bool _isDialogOpen;
        /// <summary>
        /// While set, overlay clicks and all key presses are swallowed, so the progress dialog
        /// stays up until CloseProgressDialog or DismissCurrentDialog.
        /// </summary>
        private bool _isProgressMode;
        /// <summary>
        /// Created per progress dialog and set to null on close, so progress reports that arrive
        /// late find null and change nothing.
        /// </summary>
        private ProgressBar? _progressBar;
        private TextBlock? _progressText;
        /// <summary>
        /// Backs the token that ShowProgressDialog returns; the dialog's cancel button cancels it.
        /// </summary>
        private CancellationTokenSource? _progressCts;

        /// <summary>
        /// Becomes false again once every registered window has closed, because the Closed handler
        /// removes each host.
        /// </summary>
        public bool IsInitialized => _hosts.Count > 0;

        /// <summary>현재 포커스된 윈도우의 호스트 반환 (포커스 없으면 첫 번째)</summary>
        private DialogHost? CurrentHost =>
            _hosts.FirstOrDefault(h => h.Window.IsActive) ?? _hosts.FirstOrDefault();

        // ─── Public API ──────────────────────────────────────────────

        public void DismissCurrentDialog()
        {
            // Does nothing when no dialog is open. Otherwise the caller sees Cancel before the
            // overlay fades. ShowConfirmAsync maps Cancel to false and ShowChoiceAsync maps it to
            // -1. A progress dialog is also hidden this way, but its token is not cancelled.
            if (!_isDialogOpen) return;
            _tcs?.TrySetResult(ConfirmResult.Cancel);
            HideDialog();
        }

        /// <summary>
        /// Same as RegisterHost; the first registered window becomes the fallback host.
        /// </summary>
        public void Initialize(Window window) => RegisterHost(window);

        /// <summary>
        /// Can be called once per window. Each window gets its own handlers, but all of them read
        /// and write the shared dialog state.
        /// </summary>
        public void RegisterHost(Window window)
        {
            var overlay = (Border)window.FindName("DialogOverlay");
            var card = (Border)window.FindName("DialogCard");
            var title = (TextBlock)window.FindName("DialogTitle");
            var message = (TextBlock)window.FindName("DialogMessage");
            var buttons = (StackPanel)window.FindName("DialogButtons");
            var toastContainer = (StackPanel)window.FindName("ToastContainer");

            var host = new DialogHost
            {
                Window = window,
                Overlay = overlay,
                DialogCard = card,
                TitleBlock = title,
                MessageBlock = message,
                ButtonPanel = buttons,
                ToastContainer = toastContainer,
            };

            // Only clicks whose Source is the overlay itself dismiss the dialog. Clicks that
            // bubble up from the card report the card or its children as Source, so they leave it
            // open.
            overlay.MouseLeftButtonDown += (_, e) =>
            {
                if (_isProgressMode) return;
                if (e.Source == overlay)
                {
                    _tcs?.TrySetResult(ConfirmResult.Cancel);
                    HideDialog();
                }
            };

            // PreviewKeyDown tunnels, so the overlay sees keys before the focused button does. In
            // progress mode every key is marked handled, which also stops Enter or Space from
            // reaching the cancel button.
            overlay.PreviewKeyDown += (_, e) =>
            {
                if (_isProgressMode) { e.Handled = true; return; }
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    _tcs?.TrySetResult(ConfirmResult.Cancel);
                    HideDialog();
                    e.Handled = true;
                }
            };

            _hosts.Add(host);
            // When a window closes, its host is dropped. If it held the open dialog, the awaiting
            // caller gets Cancel and the flags are reset directly, with no fade animation.
            // _progressCts is left as it is.
            window.Closed += (_, _) =>
            {
                _hosts.Remove(host);
                if (_activeDialogHost == host)
                {
                    _tcs?.TrySetResult(ConfirmResult.Cancel);
                    _activeDialogHost = null;
                    _isDialogOpen = false;
                    _isProgressMode = false;
                }
            };
        }

        // ─── Toast ──────────────────────────────────────────────────

        public void ShowToast(string message, ToastType type = ToastType.Info)
        {
            // With no Application.Current, the toast is dropped silently.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            // From a background thread the toast is queued. The host is chosen when the queued
            // call runs, not when ShowToast is called.
            if (dispatcher.CheckAccess())
            {
                var host = CurrentHost;
                if (host is null) return;
                DoShowToast(host, message, type);
            }
            else
            {
                dispatcher.InvokeAsync(() =>
                {
                    var host = CurrentHost;
                    if (host is null) return;
                    DoShowToast(host, message, type);
                });
            }
        }

        /// <summary>
        /// Builds a card with a 4-px accent column, an icon and a one-line text, and appends it to
        /// the host's ToastContainer. It slides up 20 px and fades in over 250 ms, then after 3 s
        /// (4 s for Warning) fades out over 200 ms and removes itself. Toasts stack, and each one
        /// has its own timer.
        /// </summary>
        private void DoShowToast(DialogHost host, string message, ToastType type)
        {
            var (icon, colorKey, colorFallback) = GetToastVisuals(type);
            var brush = ResolveBrush(colorKey, colorFallback);
            // The card background falls back to white when the Surface.Card brush resource is
            // missing.
            var bgBrush = ResolveBrush("Surface.Card", "#FFFFFF");

            var accentBar = new Border
            {
                Width = 4,
                Background = brush,
                CornerRadius = new CornerRadius(4, 0, 0, 4),
            };

            // Geometry.Parse reads WPF path markup. The markup always comes from Icons through
            // GetToastVisuals.
            var iconPath = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(icon),
                Fill = brush,
                Width = 18,
                Height = 18,
                Stretch = System.Windows.Media.Stretch.Uniform,
            };

            // Unlike ResolveBrush, these read resources directly. A missing Font.Size.MD resource
            // throws when the null is unboxed to double. The text does not wrap, so MaxWidth 340
            // with CharacterEllipsis cuts a long message to one trimmed line.
            var text = new TextBlock
            {
                Text = message,
                FontSize = (double)Application.Current.Resources["Font.Size.MD"],
                Foreground = (SolidColorBrush)Application.Current.Resources["Text.Primary"],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 340,
            };

            var stackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(14, 11, 18, 11),
            };
            // The Viewbox keeps the Uniform-stretched path at 18×18 whatever the size of its
            // geometry.
            stackPanel.Children.Add(new Viewbox { Width = 18, Height = 18, Child = iconPath });
            stackPanel.Children.Add(text);

            // Column 0 is fixed at the accent bar's 4 px, and column 1 takes the rest of the card
            // width.
            var container = new Grid();
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(accentBar, 0);
            Grid.SetColumn(stackPanel, 1);

            container.Children.Add(accentBar);
            container.Children.Add(stackPanel);

            // Starts transparent and 20 px low, matching the From values of the entrance
            // animations. RenderTransform does not affect layout, so other toasts do not move
            // during the slide.
            var toast = new Border
            {
                Background = bgBrush,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 4, 0, 4),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 12,
                    Opacity = 0.15,
                    ShadowDepth = 2,
                    Direction = 270,
                },
                Child = container,
                RenderTransform = new TranslateTransform(0, 20),
                Opacity = 0,
                MinWidth = 240,
            };

            // The clip is built on Loaded because ActualWidth and ActualHeight are zero before
            // layout. It rounds the accent bar's outer corners together with the card. It is not
            // rebuilt if the card resizes later.
            toast.Loaded += (_, _) =>
            {
                toast.Clip = new RectangleGeometry
                {
                    Rect = new Rect(0, 0, toast.ActualWidth, toast.ActualHeight),
                    RadiusX = 8, RadiusY = 8,
                };
            };

            host.ToastContainer.Children.Add(toast);

            var toastOpacityAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            var toastSlideAnim = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            toast.BeginAnimation(UIElement.OpacityProperty, toastOpacityAnim);
            ((TranslateTransform)toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty, toastSlideAnim);

            // Warnings stay one second longer; every other type stays 3 s.
            var duration = type == ToastType.Warning ? 4d : 3d;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(duration) };
            // Stopping first makes Tick fire once. The toast is removed only when the fade-out
            // completes, so it stays in the container for those 200 ms.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
                fadeOut.Completed += (_, _) => host.ToastContainer.Children.Remove(toast);
                toast.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            };
            timer.Start();
        }

        /// <summary>
        /// Maps each type to icon markup, a brush resource key and a hex fallback. Any value not
        /// listed gets the Info visuals.
        /// </summary>
        private static (string icon, string colorKey, string colorFallback) GetToastVisuals(ToastType type) => type switch
        {
            ToastType.Success => (Icons.Success, "Status.Success", "#16A34A"),
            ToastType.Warning => (Icons.Warning, "Status.Warning", "#D97706"),
            ToastType.Error => (Icons.Error, "Status.Error", "#DC2626"),
            _ => (Icons.Info, "Status.Info", "#2563EB"),
        };

        /// <summary>
        /// Uses the fallback when the resource is missing or is not a SolidColorBrush. For example,
        /// a missing Status.Warning gives a new brush parsed from #D97706.
        /// </summary>
        private static SolidColorBrush ResolveBrush(string resourceKey, string hexFallback)
        {
            return (Application.Current?.Resources[resourceKey] as SolidColorBrush)
                ?? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hexFallback)!);
        }

        // ─── Alert ──────────────────────────────────────────────────

        public Task ShowAlertAsync(string title, string message, AlertType type = AlertType.Error)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, the alert is skipped and the returned task is already complete.
            if (dispatcher is null) return Task.CompletedTask;

            // The buttons capture this local source, so a later dialog that replaces _tcs cannot
            // redirect this dialog's result.
            var tcs = new TaskCompletionSource<ConfirmResult>();
            var action = () =>
            {
                var host = CurrentHost;
                // A busy or absent host resolves Cancel at once; requests are not queued.
                if (host is null || _isDialogOpen)
                {
                    tcs.TrySetResult(ConfirmResult.Cancel);
                    return;
                }
                // Published so that the shared dismissal paths (overlay click, Escape, window
                // close, DismissCurrentDialog) can complete it.
                _tcs = tcs;
                SetupDialogContent(host, title, message);
                host.ButtonPanel.Children.Clear();

                // The OK button resolves Yes. The caller receives only a plain Task, so it learns
                // when the alert closed but not how.
                var okButton = CreateStyledButton("확인", "DialogPrimaryButton");
                okButton.Click += (_, _) =>
                {
                    tcs.TrySetResult(ConfirmResult.Yes);
                    HideDialog();
                };
                host.ButtonPanel.Children.Add(okButton);
                ShowDialog(host);
                // Focus moves after ShowDialog because ShowDialog itself focuses the overlay.
                okButton.Focus();
            };

            // On the UI thread, the dialog is already showing when the method returns. Otherwise
            // it is queued, and the task completes later.
            if (dispatcher.CheckAccess()) action();
            else dispatcher.InvokeAsync(action);
            return tcs.Task;
        }

        // ─── Confirm ────────────────────────────────────────────────

        public Task<bool> ShowConfirmAsync(string title, string message, string confirmText = "확인", string cancelText = "취소", bool isDestructive = false, bool defaultCancel = false)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, the confirm resolves false without showing anything.
            if (dispatcher is null) return Task.FromResult(false);

            var tcs = new TaskCompletionSource<ConfirmResult>();
            var action = () =>
            {
                var host = CurrentHost;
                if (host is null || _isDialogOpen)
                {
                    tcs.TrySetResult(ConfirmResult.Cancel);
                    return;
                }
                _tcs = tcs;
                SetupDialogContent(host, title, message);
                host.ButtonPanel.Children.Clear();

                // The cancel button reports No, while dismissals report Cancel. Both become false
                // in the final mapping.
                var cancelButton = CreateStyledButton(cancelText, "DialogSecondaryButton");
                cancelButton.Click += (_, _) =>
                {
                    tcs.TrySetResult(ConfirmResult.No);
                    HideDialog();
                };

                // isDestructive only changes the style of the confirm button, not the result it
                // reports.
                var confirmButton = CreateStyledButton(confirmText,
                    isDestructive ? "DialogDestructiveButton" : "DialogPrimaryButton");
                confirmButton.Click += (_, _) =>
                {
                    tcs.TrySetResult(ConfirmResult.Yes);
                    HideDialog();
                };

                // Cancel is added before confirm, so it comes first in the button panel.
                host.ButtonPanel.Children.Add(cancelButton);
                host.ButtonPanel.Children.Add(confirmButton);

                ShowDialog(host);

                // The focused button is the one a keyboard Enter activates, so defaultCancel makes
                // Enter decline.
                if (defaultCancel) cancelButton.Focus();
                else confirmButton.Focus();
            };

            if (dispatcher.CheckAccess()) action();
            else dispatcher.InvokeAsync(action);

            // Only Yes maps to true. ExecuteSynchronously runs the mapping on the thread that
            // completes the source, which is normally the UI thread.
            return tcs.Task.ContinueWith(t => t.Result == ConfirmResult.Yes, TaskContinuationOptions.ExecuteSynchronously);
        }

        // ─── ShowSaveConfirmAsync ────────────────────────────────────

        public Task<ConfirmResult> ShowSaveConfirmAsync(
            string title,
            string message)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, the result is Cancel, the same as pressing the cancel button.
            if (dispatcher is null) return Task.FromResult(ConfirmResult.Cancel);

            var tcs = new TaskCompletionSource<ConfirmResult>();
            var action = () =>
            {
                var host = CurrentHost;
                if (host is null || _isDialogOpen)
                {
                    tcs.TrySetResult(ConfirmResult.Cancel);
                    return;
                }

                _tcs = tcs;
                SetupDialogContent(host, title, message);
                host.ButtonPanel.Children.Clear();

                // Three outcomes: the cancel button gives Cancel, which a caller cannot tell apart
                // from an overlay click or Escape; discard gives No; save gives Yes.
                var cancelBtn = CreateStyledButton("취소", "DialogSecondaryButton");
                cancelBtn.Click += (_, _) =>
                {
                    tcs.TrySetResult(ConfirmResult.Cancel);
                    HideDialog();
                };

                var discardBtn = CreateStyledButton("저장 안 함", "DialogSecondaryButton");
                discardBtn.Click += (_, _) =>
                {
                    tcs.TrySetResult(ConfirmResult.No);
                    HideDialog();
                };

                var saveBtn = CreateStyledButton("저장", "DialogPrimaryButton");
                saveBtn.Click += (_, _) =>
                {
                    tcs.TrySetResult(ConfirmResult.Yes);
                    HideDialog();
                };

                host.ButtonPanel.Children.Add(cancelBtn);
                host.ButtonPanel.Children.Add(discardBtn);
                host.ButtonPanel.Children.Add(saveBtn);

                ShowDialog(host);
                // Save takes the initial keyboard focus.
                saveBtn.Focus();
            };

            if (dispatcher.CheckAccess()) action();
            else dispatcher.InvokeAsync(action);

            return tcs.Task;
        }

        // ─── ShowChoiceAsync ────────────────────────────────────────

        public Task<int> ShowChoiceAsync(
            string title,
            string message,
            IReadOnlyList<string> options,
            int defaultIndex = 0,
            IReadOnlySet<int>? disabledIndices = null,
            IReadOnlySet<int>? destructiveIndices = null,
            string cancelText = "취소")
        {
            // A null or empty options list returns -1 without showing a dialog.
            if (options is null || options.Count == 0)
                return Task.FromResult(-1);

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return Task.FromResult(-1);

            // The caller's result is the chosen option's index, or -1 for cancel, dismissal or a
            // busy or absent host.
            var resultTcs = new TaskCompletionSource<int>();

            var action = () =>
            {
                var host = CurrentHost;
                if (host is null || _isDialogOpen)
                {
                    resultTcs.TrySetResult(-1);
                    return;
                }

                // The shared dismissal paths only know ConfirmResult, so a blocker source goes
                // into _tcs, and its continuation turns any completion into -1. If an option
                // button resolves first, the later -1 attempt does nothing.
                var blockerTcs = new TaskCompletionSource<ConfirmResult>();
                _tcs = blockerTcs;

                _ = blockerTcs.Task.ContinueWith(
                    _ => resultTcs.TrySetResult(-1),
                    TaskContinuationOptions.ExecuteSynchronously
                );

                SetupDialogContent(host, title, message);
                host.ButtonPanel.Children.Clear();

                var cancelButton = CreateStyledButton(cancelText, "DialogSecondaryButton");
                cancelButton.Click += (_, _) =>
                {
                    resultTcs.TrySetResult(-1);
                    HideDialog();
                };
                host.ButtonPanel.Children.Add(cancelButton);

                // A negative defaultIndex focuses the cancel button.
                Button? mustFocus = defaultIndex < 0 ? cancelButton : null;

                for (int i = 0; i < options.Count; i++)
                {
                    // A per-iteration copy, so each click handler reports its own index instead of
                    // the final value of the loop counter.
                    var idx = i;
                    bool isDisabled = disabledIndices?.Contains(idx) ?? false;
                    bool isDestructive = destructiveIndices?.Contains(idx) ?? false;

                    var styleKey = isDestructive ? "DialogDestructiveButton" : "DialogPrimaryButton";
                    var button = CreateStyledButton(options[idx], styleKey);
                    // Disabled options are still shown but have no click handler, so they can
                    // never produce a result.
                    button.IsEnabled = !isDisabled;

                    if (!isDisabled)
                    {
                        button.Click += (_, _) =>
                        {
                            resultTcs.TrySetResult(idx);
                            HideDialog();
                        };
                    }

                    host.ButtonPanel.Children.Add(button);

                    // The default gets focus only if it is enabled and not destructive. For
                    // example, defaultIndex 1 with destructiveIndices {1} focuses cancel, and so
                    // does an index beyond the list.
                    if (idx == defaultIndex && !isDisabled && !isDestructive)
                        mustFocus = button;
                }

                ShowDialog(host);
                (mustFocus ?? cancelButton).Focus();
            };

            if (dispatcher.CheckAccess()) action();
            else dispatcher.InvokeAsync(action);

            return resultTcs.Task;
        }

        // ─── Progress Dialog ─────────────────────────────────────────

        public (IProgress<double> Progress, CancellationToken Cancel) ShowProgressDialog(string title)
        {
            // A new source and progress mode are set on the calling thread, before the dispatcher
            // check.
            _progressCts = new CancellationTokenSource();
            _isProgressMode = true;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
                return (new Progress<double>(), CancellationToken.None);

            // Filled inside the UI action, so it shows whether a host was actually found.
            DialogHost? hostUsed = null;

            var action = () =>
            {
                var host = CurrentHost;
                if (host is null) return;
                hostUsed = host;
                // Unlike the other dialogs, a progress dialog takes over an open one. That
                // dialog's caller gets Cancel, and its content is overwritten without HideDialog.
                if (_isDialogOpen) _tcs?.TrySetResult(ConfirmResult.Cancel);

                host.TitleBlock.Text = title;
                // The message starts empty; UpdateProgressMessage fills it while work runs.
                host.MessageBlock.Text = "";
                host.ButtonPanel.Children.Clear();

                // The range 0 to 1 means progress is reported as a fraction. For example,
                // reporting 0.42 moves the bar to 0.42, and the P0 format shows about 42% in the
                // text.
                _progressBar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 1,
                    Value = 0,
                    Height = 18,
                    Margin = new Thickness(0, 8, 0, 4),
                };
                _progressText = new TextBlock
                {
                    Text = "0%",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = (double)Application.Current.Resources["Font.Size.MD"],
                    Foreground = (SolidColorBrush)Application.Current.Resources["Text.Secondary"],
                    Margin = new Thickness(0, 0, 0, 8),
                };

                var cancelButton = CreateStyledButton("취소", "DialogSecondaryButton");
                // The cancel button only signals the token. The dialog stays until the caller sees
                // the cancellation and calls CloseProgressDialog.
                cancelButton.Click += (_, _) => _progressCts?.Cancel();

                var progressContainer = new StackPanel();
                progressContainer.Children.Add(_progressBar);
                progressContainer.Children.Add(_progressText);

                // The bar container goes directly after MessageBlock in its parent panel. If that
                // parent is not a Panel, the dialog shows without a bar. CloseProgressDialog finds
                // the container again by searching that panel.
                if (host.MessageBlock.Parent is Panel parentPanel)
                {
                    var idx = parentPanel.Children.IndexOf(host.MessageBlock);
                    parentPanel.Children.Insert(idx + 1, progressContainer);
                }

                host.ButtonPanel.Children.Add(cancelButton);
                ShowDialog(host);
            };

            // Invoke is synchronous here, unlike the other methods, so hostUsed and the bar fields
            // are set before the checks below. This blocks the calling thread until the UI thread
            // has run the action.
            if (dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);

            // No host found: the caller gets a progress object and a token that do nothing.
            if (hostUsed is null)
                return (new Progress<double>(), CancellationToken.None);

            // Each report is posted through the dispatcher and reads the fields when it runs.
            // Reports after CloseProgressDialog therefore see null and are ignored.
            var progress = new Progress<double>(p => dispatcher.InvokeAsync(() =>
            {
                if (_progressBar != null) _progressBar.Value = p;
                if (_progressText != null) _progressText.Text = $"{p:P0}";
            }));

            return (progress, _progressCts.Token);
        }

        /// <summary>
        /// Targets the host that last showed a dialog, even if another window has focus. Before any
        /// dialog has been shown, the message is ignored.
        /// </summary>
        public void UpdateProgressMessage(string message)
        {
            var host = _activeDialogHost;
            if (host is null) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            if (dispatcher.CheckAccess())
            {
                host.MessageBlock.Text = message;
            }
            else
            {
                // The host is read again when the queued call runs, so a window that closed in the
                // meantime, and whose Closed handler cleared it, is skipped.
                dispatcher.InvokeAsync(() =>
                {
                    var current = _activeDialogHost;
                    if (current != null) current.MessageBlock.Text = message;
                });
            }
        }

        public void CloseProgressDialog()
        {
            // The flag is cleared at once on the calling thread. The UI cleanup may be queued to
            // run later.
            _isProgressMode = false;
            InvokeOnUI(() =>
            {
                if (_activeDialogHost?.MessageBlock.Parent is Panel parentPanel)
                {
                    // Searches backwards for the panel that holds a ProgressBar, the container
                    // inserted by ShowProgressDialog. It removes only the first match, so the next
                    // progress dialog does not add a second bar.
                    for (int i = parentPanel.Children.Count - 1; i >= 0; i--)
                    {
                        if (parentPanel.Children[i] is StackPanel sp &&
                            sp.Children.OfType<ProgressBar>().Any())
                        {
                            parentPanel.Children.RemoveAt(i);
                            break;
                        }
                    }
                }
                _progressBar = null;
                _progressText = null;
                HideDialog();
            });

            // Disposed on the calling thread, possibly before the queued UI cleanup runs. A cancel
            // click reads _progressCts when it happens, so after this it finds null.
            _progressCts?.Dispose();
            _progressCts = null;
        }

        // ─── Helpers ─────────────────────────────────────────────────

        private static void SetupDialogContent(DialogHost host, string title, string message)
        {
            host.TitleBlock.Text = title;
            host.MessageBlock.Text = message;
        }

        /// <summary>
        /// If the style key is missing or is not a Style, the button keeps the default look.
        /// </summary>
        private static Button CreateStyledButton(string text, string styleKey)
        {
            var btn = new Button { Content = text };
            if (Application.Current.Resources[styleKey] is Style style)
                btn.Style = style;
            return btn;
        }

        /// <summary>
        /// The state is set before the animations start. The card grows from 95% to 100% around its
        /// centre while the overlay fades in over 200 ms. Focusing the overlay lets its
        /// PreviewKeyDown handler receive Escape, and callers then move focus to a button.
        /// </summary>
        private void ShowDialog(DialogHost host)
        {
            _activeDialogHost = host;
            _isDialogOpen = true;
            host.Overlay.Visibility = Visibility.Visible;
            host.Overlay.Opacity = 0;
            host.DialogCard.RenderTransform = new ScaleTransform(0.95, 0.95);
            host.DialogCard.RenderTransformOrigin = new Point(0.5, 0.5);

            var easeOut = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = easeOut };
            // A new animation on Opacity replaces any fade-out still running from the previous
            // HideDialog.
            host.Overlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            var scale = (ScaleTransform)host.DialogCard.RenderTransform;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.95, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = easeOut });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.95, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = easeOut });

            host.Overlay.Focus();
        }

        private void HideDialog()
        {
            // The flags are cleared before the fade, so a new dialog may open while it runs. The
            // host stays in _activeDialogHost.
            var host = _activeDialogHost;
            _isDialogOpen = false;
            _isProgressMode = false;

            if (host is null) return;

            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
            };
            // The overlay is collapsed after the fade only if no dialog has opened during the 150
            // ms. Only the overlay fades; the card's scale is left at 1.
            fadeOut.Completed += (_, _) =>
            {
                if (!_isDialogOpen) host.Overlay.Visibility = Visibility.Collapsed;
            };
            host.Overlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Runs the action at once on the UI thread, otherwise queues it, and does nothing without
        /// a dispatcher. Only CloseProgressDialog uses it.
        /// </summary>
        private static void InvokeOnUI(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            if (dispatcher.CheckAccess()) action();
            else dispatcher.InvokeAsync(action);
        }

        // ─── Icons ───────────────────────────────────────────────────

        private static class Icons
        {
            /// <summary>
            /// WPF path markup strings parsed by Geometry.Parse in DoShowToast. GetToastVisuals
            /// picks Success, Warning, Error or Info from these by ToastType.
            /// </summary>
            public const string Success = "M12,2 C6.48,2 2,6.48 2,12 C2,17.52 6.48,22 12,22 C17.52,22 22,17.52 22,12 C22,6.48 17.52,2 12,2 Z M10,17 L5,12 L6.41,10.59 L10,14.17 L17.59,6.58 L19,8 Z";
            public const string Error = "M12,2 C6.47,2 2,6.47 2,12 C2,17.53 6.47,22 12,22 C17.53,22 22,17.53 22,12 C22,6.47 17.53,2 12,2 Z M17,15.59 L15.59,17 L12,13.41 L8.41,17 L7,15.59 L10.59,12 L7,8.41 L8.41,7 L12,10.59 L15.59,7 L17,8.41 L13.41,12 Z";
            public const string Warning = "M1,21 L23,21 L12,2 Z M13,18 L11,18 L11,16 L13,16 Z M13,14 L11,14 L11,10 L13,10 Z";
            public const string Info = "M12,2 C6.48,2 2,6.48 2,12 C2,17.52 6.48,22 12,22 C17.52,22 22,17.52 22,12 C22,6.48 17.52,2 12,2 Z M13,17 L11,17 L11,11 L13,11 Z M13,9 L11,9 L11,7 L13,7 Z";
            public const string Question = "M12,2 C6.48,2 2,6.48 2,12 C2,17.52 6.48,22 12,22 C17.52,22 22,17.52 22,12 C22,6.48 17.52,2 12,2 Z M13,19 L11,19 L11,17 L13,17 Z M15.07,11.25 L14.17,12.17 C13.45,12.9 13,13.5 13,15 L11,15 L11,14.5 C11,13.4 11.45,12.4 12.17,11.67 L13.41,10.41 C13.78,10.05 14,9.55 14,9 C14,7.9 13.1,7 12,7 C10.9,7 10,7.9 10,9 L8,9 C8,6.79 9.79,5 12,5 C14.21,5 16,6.79 16,9 C16,9.88 15.64,10.68 15.07,11.25 Z";
        }
    }
}
