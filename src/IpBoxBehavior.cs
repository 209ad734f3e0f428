/*
 * Makes a group of text boxes behave as one dotted IPv4 field. Each box holds up to three digits,
 * and focus moves forward on a separator or a full box and back on Backspace in an empty box.
 * Ctrl+A, Ctrl+C and paste act on the whole group. Attach hooks each box's events and shares one
 * GroupState per group, whose AllSelected flag is shown as a tinted background rather than as a
 * real text selection.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GamingDnsChanger;

public static class IpBoxBehavior
{
    /// <summary>
    /// Alpha 0x40 out of 0xFF gives a translucent tint, so the digits stay readable while the group
    /// is marked.
    /// </summary>
    private static readonly Brush SelectedBg = new SolidColorBrush(Color.FromArgb(0x40, 0xE1, 0x06, 0x00));

    /// <summary>
    /// Each call creates a fresh GroupState that the closures of this group's boxes share. Primary
    /// and secondary receive the two addresses when a paste carries more than one.
    /// </summary>
    public static void Attach(TextBox[] group, TextBox[] primary, TextBox[] secondary)
    {
        var state = new GroupState();

        foreach (var box in group)
        {
            box.PreviewKeyDown += (_, e) => OnKeyDown(group, state, box, e);
            box.PreviewTextInput += (_, e) => OnTextInput(group, state, box, e);
            box.TextChanged += (_, _) => OnTextChanged(group, box);
            box.PreviewMouseLeftButtonDown += (_, _) => ClearSelection(group, state);
            box.LostKeyboardFocus += (_, _) => ClearSelection(group, state);
            DataObject.AddPastingHandler(box, (_, e) => OnPaste(group, primary, secondary, e));
        }
    }

    private static void OnKeyDown(TextBox[] g, GroupState st, TextBox box, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        if (ctrl && e.Key == Key.A)
        {
            SelectAll(g, st);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.C)
        {
            CopyIp(g);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Back || e.Key == Key.Delete)
        {
            if (st.AllSelected)
            {
                ClearAll(g, st);
                e.Handled = true;
                return;
            }
            // In the first box MovePrev fails, so the key stays unhandled and ordinary Backspace
            // runs.
            if (e.Key == Key.Back && box.Text.Length == 0 && MovePrev(g, box))
                e.Handled = true;
            return;
        }

        if (e.Key == Key.Decimal || e.Key == Key.OemPeriod || e.Key == Key.Space)
        {
            MoveNext(g, box);
            e.Handled = true;
            return;
        }

        if (st.AllSelected)
        {
            // Navigation keys drop the group selection, while other keys keep it so that
            // OnTextInput can replace the whole group.
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End)
                ClearSelection(g, st);
        }
    }

    private static void OnTextInput(TextBox[] g, GroupState st, TextBox box, TextCompositionEventArgs e)
    {
        var txt = e.Text;
        if (string.IsNullOrEmpty(txt)) return;

        if (txt == "." || txt == " " || txt == "٫")
        {
            MoveNext(g, box);
            e.Handled = true;
            return;
        }

        var input = ToAsciiDigits(txt);
        // Marked handled before validation, so non-digit input is discarded rather than inserted.
        e.Handled = true;
        if (input.Any(c => c < '0' || c > '9')) return;

        var target = box;
        if (st.AllSelected)
        {
            ClearAll(g, st);
            // Typing over a whole-group selection empties every box and starts again in the first.
            target = g[0];
            FocusBox(target);
        }

        int start = target.SelectionStart;
        int len = target.SelectionLength;
        var newText = target.Text.Remove(start, len).Insert(start, input);
        // For example, text 12 with the caret at 2 and no selection plus input 3 gives 123 with
        // the caret at 3. A further 4 would make 1234, which is dropped.
        if (newText.Length > 3) return;
        target.Text = newText;
        target.CaretIndex = start + input.Length;
    }

    private static void OnTextChanged(TextBox[] g, TextBox box)
    {
        // Requiring keyboard focus keeps fills of unfocused boxes, such as those made by
        // FillGroup, from moving focus.
        if (box.IsKeyboardFocused && box.Text.Length == 3)
            MoveNext(g, box);
    }

    private static void OnPaste(TextBox[] g, TextBox[] primary, TextBox[] secondary, DataObjectPastingEventArgs e)
    {
        e.CancelCommand();
        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)) return;

        var digits = ToAsciiDigits((string)e.DataObject.GetData(DataFormats.UnicodeText)!);
        // Matches four dot-separated runs of one to three digits. One match fills the group pasted
        // into, while two or more fill primary and then secondary, ignoring any extra matches.
        var matches = Regex.Matches(digits, @"\d{1,3}(?:\.\d{1,3}){3}");
        if (matches.Count == 0) return;
        if (matches.Count == 1)
        {
            FillGroup(g, matches[0].Value);
        }
        else
        {
            FillGroup(primary, matches[0].Value);
            FillGroup(secondary, matches[1].Value);
        }
    }

    private static void SelectAll(TextBox[] g, GroupState st)
    {
        st.AllSelected = true;
        foreach (var b in g) b.Background = SelectedBg;
    }

    private static void ClearSelection(TextBox[] g, GroupState st)
    {
        st.AllSelected = false;
        foreach (var b in g) b.Background = Brushes.Transparent;
    }

    private static void ClearAll(TextBox[] g, GroupState st)
    {
        st.AllSelected = false;
        foreach (var b in g) { b.Text = ""; b.Background = Brushes.Transparent; }
    }

    private static void CopyIp(TextBox[] g)
    {
        // Copies only when every box has text, joined with dots. Any exception from the clipboard
        // is swallowed.
        if (!g.All(b => b.Text.Length > 0)) return;
        try { Clipboard.SetText(string.Join(".", g.Select(b => b.Text))); } catch { }
    }

    private static void FillGroup(TextBox[] g, string ip)
    {
        var parts = ip.Split('.');
        for (int i = 0; i < g.Length; i++)
            g[i].Text = i < parts.Length ? parts[i] : "";
    }

    private static void FocusBox(TextBox b)
    {
        b.Focus();
        b.CaretIndex = b.Text.Length;
    }

    private static void MoveNext(TextBox[] g, TextBox box)
    {
        int i = Array.IndexOf(g, box);
        if (i >= 0 && i < g.Length - 1) FocusBox(g[i + 1]);
    }

    private static bool MovePrev(TextBox[] g, TextBox box)
    {
        int i = Array.IndexOf(g, box);
        if (i > 0) { FocusBox(g[i - 1]); return true; }
        return false;
    }

    private static string ToAsciiDigits(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Extended Arabic-Indic digits (U+06F0–U+06F9) and Arabic-Indic digits (U+0660–U+0669)
            // map by offset to 0–9, and all other characters pass through unchanged.
            if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
            else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// A class rather than a struct, so every handler in a group reads and writes the same flag.
    /// </summary>
    private sealed class GroupState { public bool AllSelected; }
}
