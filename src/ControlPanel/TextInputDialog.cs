/*
 * Builds a small modal window in code with a message, a text box and OK and Cancel buttons, and
 * returns the typed text or null. OK sets DialogResult to true; Cancel, being IsCancel, answers
 * Esc and ends with a result that is not true. In multiline mode Enter adds a line break, so OK is
 * not the default button and Ctrl+Enter confirms instead.
 */
using System.Windows;
using System.Windows.Controls;

namespace BlockWorkspaceLE.ControlPanel
{
    /// <summary>文字列をひとつ聞く小さな窓。owner は見えていて透過していないときだけ親にする。</summary>
    public static class TextInputDialog
    {
        /// <summary>multiline のときは複数行の入力欄にして、Ctrl+Enter で確定する（Enter は改行）。</summary>
        public static string? Ask(Window? owner, string title, string message, string initial, bool multiline = false)
        {
            var box = new TextBox { Text = initial ?? "", Margin = new Thickness(0, 8, 0, 14), MinWidth = 320 };
            if (multiline)
            {
                box.AcceptsReturn = true;
                box.TextWrapping = TextWrapping.Wrap;
                box.Height = 120;
                box.Width = 360;
                box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            // IsDefault is off in multiline mode, otherwise Enter would close the window instead
            // of adding a new line.
            var ok = new Button { Content = "OK", IsDefault = !multiline, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "キャンセル", IsCancel = true, MinWidth = 90 };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Children = { ok, cancel } };
            var panel = new StackPanel { Margin = new Thickness(18), Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                box, bar,
            }};
            var win = new Window { Title = title, Content = panel, SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false, FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"), FontSize = 13 };
            // The owner is used only if it is visible and not a transparent window; otherwise the
            // dialog has no owner.
            if (owner is { IsVisible: true } && !owner.AllowsTransparency) win.Owner = owner;
            ok.Click += (_, _) => { win.DialogResult = true; };
            // Single-line input selects all so typing replaces it; multiline puts the caret after
            // the existing text.
            win.Loaded += (_, _) => { box.Focus(); if (multiline) box.CaretIndex = box.Text.Length; else box.SelectAll(); };
            if (multiline)
                box.PreviewKeyDown += (_, e) =>
                {
                    // Handled stops the Enter from also inserting a line break into the text.
                    if (e.Key == System.Windows.Input.Key.Enter && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
                    { win.DialogResult = true; e.Handled = true; }
                };
            // Returns null for Cancel, Esc or closing the window, and the text, possibly empty,
            // only for OK or Ctrl+Enter.
            if (win.ShowDialog() != true) return null;
            return box.Text;
        }
    }
}
