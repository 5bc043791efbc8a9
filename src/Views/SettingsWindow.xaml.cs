/*
 * Code-behind for a settings window that adds an on-screen touch keyboard and backup save and
 * restore. A window-level focus handler remembers the last text box that had focus, and each
 * keyboard button's Tag tells Key_Click what to do to that box. The shift and caps-lock flags are
 * shared by Key_Click and UpdateShift, which relabels the letter keys and recolours the shift key.
 * The backup handlers pick a file with a dialog and pass it to BackupService, which reports
 * failure as a non-null message.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TouchPOS.Services;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class SettingsWindow : Window
{
    /// <summary>Last text box that had focus. The on-screen keyboard types into it.</summary>
    TextBox? _focusedBox;
    /// <summary>
    /// Set by a single shift tap and cleared after the next letter; while caps lock is on it stays
    /// true.
    /// </summary>
    bool _shifted; // one-shot or locked
    bool _capsLock;
    /// <summary>
    /// Time of the last single shift tap, used to detect a double tap; MinValue means no tap is
    /// pending.
    /// </summary>
    DateTime _lastShiftTap = DateTime.MinValue;

    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Lets the view model close this window through its RequestClose event.
        vm.RequestClose += Close;

        // Track whichever text box has focus for the on-screen keyboard.
        AddHandler(UIElement.GotFocusEvent,
            new RoutedEventHandler((s, e) =>
            {
                // GotFocus bubbles up to the window, so this sees every descendant text box;
                // focusing a keyboard button does not clear the remembered box.
                if (e.OriginalSource is TextBox tb) _focusedBox = tb;
            }));
    }

    void KeyboardToggle_Click(object sender, RoutedEventArgs e)
    {
        var vis = KeyboardPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        KeyboardPanel.Visibility = vis;
        KeyboardToggleBtn.Content = vis == Visibility.Visible ? "⌨  HIDE" : "⌨  KEYBOARD";
    }

    void Key_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var tag = btn.Tag?.ToString() ?? "";
        // Until some text box has had focus, every key does nothing, HIDE included.
        if (_focusedBox is null) return;

        switch (tag)
        {
            case "BS":
                // Backspace deletes the selection if there is one, otherwise the character before
                // the caret: with the caret at 5, index 4 is removed. The caret is set back
                // because assigning Text moves it.
                if (_focusedBox.SelectionLength > 0)
                    _focusedBox.SelectedText = "";
                else if (_focusedBox.CaretIndex > 0)
                {
                    var c = _focusedBox.CaretIndex - 1;
                    _focusedBox.Text = _focusedBox.Text.Remove(c, 1);
                    _focusedBox.CaretIndex = c;
                }
                break;

            case "SP":
                InsertAt(_focusedBox, " ");
                break;

            case "ENT":
                if (_focusedBox.AcceptsReturn)
                    InsertAt(_focusedBox, "\n");
                else
                {
                    // move to next control
                    _focusedBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    _focusedBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    // If focus lands on something other than a text box, the previous box stays
                    // the keyboard's target. Returning early keeps focus on the new control.
                    if (Keyboard.FocusedElement is TextBox next) _focusedBox = next;
                    return;
                }
                break;

            case "SHIFT":
                var now = DateTime.Now;
                // Two shift taps under 400 ms apart toggle caps lock: a tap at 0 ms sets shift, a
                // tap at 300 ms turns caps lock on.
                if ((now - _lastShiftTap).TotalMilliseconds < 400)
                {
                    _capsLock = !_capsLock;
                    _shifted = _capsLock;
                    // Resetting the time stops a third quick tap from counting as another double
                    // tap.
                    _lastShiftTap = DateTime.MinValue;
                }
                else
                {
                    // A single tap while caps lock is on turns off both caps lock and shift.
                    if (_capsLock) { _capsLock = false; _shifted = false; }
                    else _shifted = !_shifted;
                    _lastShiftTap = now;
                }
                UpdateShift();
                break;

            case "CLR":
                // Clears the whole text, not just the selection.
                _focusedBox.Text = "";
                break;

            case "HIDE":
                KeyboardPanel.Visibility = Visibility.Collapsed;
                KeyboardToggleBtn.Content = "⌨  KEYBOARD";
                break;

            default:
                // Only single-letter tags follow the shift state; digits, punctuation and other
                // tags are inserted exactly as written.
                var txt = tag.Length == 1 && char.IsLetter(tag[0])
                    ? (_shifted ? tag.ToUpper() : tag.ToLower()) : tag;
                InsertAt(_focusedBox, txt);
                // One-shot shift ends after one letter; under caps lock it stays on.
                if (tag.Length == 1 && char.IsLetter(tag[0]) && _shifted && !_capsLock)
                {
                    _shifted = false;
                    UpdateShift();
                }
                break;
        }

        // Gives the text box keyboard focus again after the key press.
        _focusedBox.Focus();
    }

    void UpdateShift()
    {
        // Update letter keys to reflect current capitalisation
        foreach (var b in FindVisualChildren<Button>(KeyboardPanel))
        {
            var tag = b.Tag as string;
            if (tag is { Length: 1 } && char.IsLetter(tag[0]))
                b.Content = _shifted ? tag.ToUpper() : tag.ToLower();
        }

        // Caps lock is checked first, so it shows its own colour even though shift is also true
        // then.
        ShiftBtn.Background = new System.Windows.Media.SolidColorBrush(
            _capsLock
                ? System.Windows.Media.Color.FromRgb(25, 118, 210)   // blue = caps lock
                : _shifted
                    ? System.Windows.Media.Color.FromRgb(245, 127, 23)  // amber = shift
                    : System.Windows.Media.Color.FromRgb(46, 46, 52));  // normal
    }

    /// <summary>
    /// Walks the visual tree depth first, yielding each match and still descending into it.
    /// </summary>
    static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t) yield return t;
            foreach (var d in FindVisualChildren<T>(child)) yield return d;
        }
    }

    static void InsertAt(TextBox tb, string text)
    {
        // The selection's start is the caret when nothing is selected.
        int pos = tb.SelectionStart;
        if (tb.SelectionLength > 0)
        {
            tb.SelectedText = text;
            // Replacing the selection puts the text at the selection's start, so the caret goes
            // just after it.
            tb.CaretIndex = pos + text.Length;
        }
        else
        {
            // With no selection the selection start is the caret: inserting "X" into "abc" at 1
            // gives "aXbc" with the caret at 2.
            tb.Text = tb.Text.Insert(pos, text);
            tb.CaretIndex = pos + text.Length;
        }
    }

    // ── Backup & restore ───────────────────────────────────────────────────

    void SaveBackup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            FileName = BackupService.SuggestedName(),
            Filter = "TouchPOS backup (*.zip)|*.zip",
            InitialDirectory =
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns a nullable bool; cancel or close gives something other than true.
        if (dlg.ShowDialog(this) != true) return;

        // A null result means success; any other value is shown to the user as a warning.
        var error = BackupService.Save(dlg.FileName);
        MessageBox.Show(this,
            error ?? "Backup saved:\n" + dlg.FileName, "Backup",
            MessageBoxButton.OK, error is null ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "TouchPOS backup (*.zip)|*.zip",
        };
        if (dlg.ShowDialog(this) != true) return;

        // Nothing is restored unless the user presses OK.
        if (MessageBox.Show(this,
                "Everything on this till is replaced by the backup, then TouchPOS starts again.\n" +
                "Orders taken on this till since the backup was saved are lost.",
                "Restore this backup?", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK) return;

        var error = BackupService.Restore(dlg.FileName);
        if (error is not null)
        {
            MessageBox.Show(this, error, "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reached only when Restore returned no error.
        BackupService.Restart();
    }
}
