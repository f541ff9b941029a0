using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalnoDex.Desktop.Controls
{
    public partial class IpAddressBox : UserControl
    {
        /// <summary>
        /// Defaults to "" and binds two-way by default, so edits flow back to the source through
        /// SyncAddress without the binding needing Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register(nameof(Address), typeof(string), typeof(IpAddressBox),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnAddressChanged));

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        // Re-entrancy guard: set while the control writes its own text or Address,
        // so TextChanged and OnAddressChanged ignore those writes.
        private bool _updating;

        // Last text known to be a valid prefix; TextChanged falls back to it when it
        // rejects an edit.
        private string _lastGood = "";

        public IpAddressBox()
        {
            InitializeComponent();
            Part.PreviewTextInput += Part_PreviewTextInput;
            Part.PreviewKeyDown += Part_PreviewKeyDown;
            Part.TextChanged += Part_TextChanged;
            DataObject.AddPastingHandler(Part, Part_OnPaste);
        }

        // External assignment: a value that fails the prefix test is shown as empty.
        private static void OnAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // _updating is set while SyncAddress pushes the typed text, so the control's own
            // writes do not reset the text and caret here.
            if (d is not IpAddressBox box || box._updating) return;
            var text = (string?)e.NewValue ?? "";
            if (!IsAcceptablePartial(text)) text = "";
            box._updating = true;
            try
            {
                box.Part.Text = text;
                box.Part.CaretIndex = text.Length;
            }
            finally
            {
                box._updating = false;
            }
            box._lastGood = text;
        }

        /// <summary>
        /// True if <paramref name="s"/> is consistent with a dotted-quad address still
        /// being typed: at most 4 dot-separated groups, each empty or 1-3 digits. This
        /// deliberately does not require four full octets, only that nothing already
        /// entered is impossible — "1" and "1." both fail nothing, "1.2.3.4.5" (fifth
        /// group) and "256.1.1.1"/"1a" do.
        /// </summary>
        private static bool IsAcceptablePartial(string s)
        {
            if (s.Length == 0) return true;
            var parts = s.Split('.');
            if (parts.Length > 4) return false;
            foreach (var p in parts)
            {
                if (p.Length == 0) continue;                  // trailing dot mid-entry
                if (p.Length > 3) return false;
                if (!p.All(char.IsAsciiDigit)) return false;
                // Cannot overflow or throw: p is 1-3 ASCII digits, so the value is at most 999.
                if (int.Parse(p) > 255) return false;
            }
            return true;
        }

        private string ProposedText(string insert)
        {
            // The text as it would be if the selection were replaced by insert. For example,
            // "1.25" with "25" selected (start 2, length 2) plus "9" gives "1.9".
            return Part.Text.Remove(Part.SelectionStart, Part.SelectionLength)
                            .Insert(Part.SelectionStart, insert);
        }

        private void SetTextInternal(string text, int caret)
        {
            _updating = true;
            try
            {
                Part.Text = text;
                Part.CaretIndex = System.Math.Min(caret, text.Length);
            }
            finally
            {
                _updating = false;
            }
            _lastGood = text;
            SyncAddress();
        }

        private void Part_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text)) { e.Handled = true; return; }

            var c = e.Text[0];
            var cur = Part.Text;
            var pos = Part.CaretIndex;

            if (char.IsDigit(c))
            {
                if (IsAcceptablePartial(ProposedText(e.Text))) return;
                // A digit the ordinary proposal refuses can still go into the next group
                // if the caret is sitting right before a '.'.
                if (Part.SelectionLength == 0 && pos < cur.Length && cur[pos] == '.')
                {
                    // For example, "255.1" with the caret at 3 and "3" typed gives "2553.1", which
                    // is refused. The digit instead becomes "255.31", and the caret lands at 5,
                    // just after it.
                    var bumped = cur.Insert(pos + 1, e.Text);
                    if (IsAcceptablePartial(bumped))
                    {
                        SetTextInternal(bumped, pos + 2);
                        e.Handled = true;
                        return;
                    }
                }
                // Any other refused digit is swallowed.
                e.Handled = true;
                return;
            }

            if (c == '.')
            {
                e.Handled = true;
                // Dot already directly ahead: just step over it instead of duplicating it.
                if (Part.SelectionLength == 0 && pos < cur.Length && cur[pos] == '.')
                {
                    // Only the caret moves, so the text and Address stay unchanged.
                    Part.CaretIndex = pos + 1;
                    return;
                }
                // Insert a dot only right after a digit and while fewer than three dots exist.
                if (pos > 0 && Part.SelectionLength == 0 && char.IsDigit(cur[pos - 1]))
                {
                    var dots = cur.Count(ch => ch == '.');
                    if (dots < 3 && IsAcceptablePartial(ProposedText(".")))
                        SetTextInternal(ProposedText("."), pos + 1);
                }
                return;
            }

            // Letters, spaces and other symbols are never inserted.
            e.Handled = true;
        }

        private void Part_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var cur = Part.Text;
            var pos = Part.CaretIndex;

            switch (e.Key)
            {
                case Key.Space:
                    // Space never reaches the box.
                    e.Handled = true;
                    break;

                case Key.Back:
                    // Backspace directly after a '.' steps back over it instead of
                    // deleting it, matching the forward-Delete step-over below.
                    if (Part.SelectionLength == 0 && pos > 0 && cur[pos - 1] == '.')
                    {
                        Part.CaretIndex = pos - 1;
                        e.Handled = true;
                    }
                    break;

                case Key.Delete:
                    // Delete directly before a '.' steps over it instead of removing it.
                    if (Part.SelectionLength == 0 && pos < cur.Length && cur[pos] == '.')
                    {
                        Part.CaretIndex = pos + 1;
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void Part_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_updating) return;

            // This catches edits the preview handlers let through or never see, such as ordinary
            // Backspace, Delete, cut and undo.
            var text = Part.Text;

            // Text the key handlers could not have authorized is rejected as a whole,
            // leaving _lastGood untouched.
            if (!IsAcceptablePartial(text))
            {
                _updating = true;
                try
                {
                    Part.Text = _lastGood;
                    Part.CaretIndex = _lastGood.Length;
                }
                finally
                {
                    _updating = false;
                }
                return;
            }

            // Typing at the end that just completed a 3rd digit of the current part:
            // drop the dot in for them.
            if (text.Length > _lastGood.Length && Part.CaretIndex == text.Length
                && text.Length > 0 && text[^1] != '.')
            {
                var parts = text.Split('.');
                if (parts.Length < 4 && parts[^1].Length == 3)
                {
                    // Writes under _updating, so the TextChanged this raises returns early.
                    // _lastGood and Address get the dotted text.
                    SetTextInternal(text + ".", text.Length + 1);
                    return;
                }
            }

            _lastGood = text;
            SyncAddress();
        }

        private void SyncAddress()
        {
            _updating = true;
            // SetCurrentValue keeps any binding on Address in place instead of overriding it with
            // a local value.
            try { SetCurrentValue(AddressProperty, Part.Text); }
            finally { _updating = false; }
        }

        private void Part_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // The default paste is always cancelled. Accepted input replaces the whole text, not
            // the selection.
            e.CancelCommand();
            if (!e.SourceDataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText)) return;

            // Keep only digits and '.', and trim dots from both ends.
            var pasted = new string(((string?)e.SourceDataObject.GetData(System.Windows.DataFormats.UnicodeText) ?? "")
                .Where(c => char.IsDigit(c) || c == '.').ToArray());
            pasted = pasted.Trim('.');

            if (pasted.Length == 0) return;
            if (!IsAcceptablePartial(pasted)) return;   // drop wholesale, never partially insert
            SetTextInternal(pasted, pasted.Length);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // When the control itself receives focus, hand it to the inner box with the
            // caret at the end.
            if (ReferenceEquals(e.NewFocus, this))
            {
                Part.Focus();
                Part.CaretIndex = Part.Text.Length;
            }
        }
    }
}
