/*
 * Reads, and can replace, the text of the control that has keyboard focus, using UI Automation
 * with a fallback to the older MSAA accessibility interface. ReadFocused runs the read on a worker
 * task bounded by a timeout. The core refuses password fields and anything that is not an input
 * surface. It then tries the focused element and up to five editable ancestors, then the MSAA
 * value under the given window handle, and finally the focused element's name. Each result carries
 * a tag saying how the text was found or why none was returned.
 */
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace BravoVel.Desktop.Services;

public static class UiaReader
{
    public const string NotEditable = "not-editable";
    public const string Password = "password";

    private const uint OBJID_CLIENT = 0xFFFFFFFC;

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(
        nint hwnd, uint id, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out object obj);

    private static Guid IID_IAccessible = new("618736E0-3C3D-11CF-810C-00AA00389B71");

    /// <summary>Backwards-compatible text-only read.</summary>
    public static string? ReadFocusedText(int timeoutMs = 400)
    {
        return ReadFocused(timeoutMs).Text;
    }

    public static UiaRead ReadFocused(
        int timeoutMs = 400, nint focusHwnd = 0)
    {
        try
        {
            var task = Task.Run(() => ReadFocusedCore(focusHwnd));
            // If the read is still running after timeoutMs, the caller gets a timeout result. The
            // task is not cancelled, and its eventual result is discarded.
            return task.Wait(timeoutMs) ? task.Result : new UiaRead(null, false, "timeout");
        }
        catch { return new UiaRead(null, false, "error"); }
    }

    private static UiaRead ReadFocusedCore(nint focusHwnd)
    {
        string? fallback = null;
        try
        {
            var focused = AutomationElement.FocusedElement;
            // The password check runs before the input check, so a password box never has its
            // value read.
            if (focused is not null && IsPassword(focused))
                return new UiaRead(null, false, Password);
            if (focused is not null && !IsTextInput(focused))
                return new UiaRead(null, false, NotEditable);

            // Browsers/Electron expose a composite control; walk to a real editable inside.
            if (focused is not null)
            {
                var walker = TreeWalker.ControlViewWalker;
                AutomationElement? node = focused;
                // Depth 0 is the focused element and is always tried. Ancestors are read only when
                // they are editable, up to five levels up, and a hit from one is tagged with
                // @ancestor.
                for (int depth = 0; node is not null && depth < 6; depth++)
                {
                    if (depth == 0 || IsEditable(node))
                        if (TryRead(node, out var t, out var how))
                            return new UiaRead(t, true, depth == 0 ? how : how + "@ancestor");

                    // The focused element's name is kept as the last-resort result in case no
                    // value or text is found anywhere.
                    if (depth == 0) { try { fallback = node.Current.Name; } catch (Exception) { }}
                    AutomationElement? parent = null;
                    try { parent = walker.GetParent(node); } catch (Exception) { }
                    if (parent is null || parent == AutomationElement.RootElement) break;
                    try
                    {
                        var pt = parent.Current.ControlType;
                        // Climbing stops at the desktop root, at any window, or at a pane two or
                        // more levels up, so the walk does not wander into the surrounding
                        // application frame.
                        if (pt == ControlType.Window || (pt == ControlType.Pane && depth >= 2)) break;
                    }
                    catch (Exception) { break; }
                    node = parent;
                }
            }
        }
        catch (Exception) { }

        // Reached when no UIA read succeeded or UIA threw. The MSAA path needs the window handle
        // and returns null when the handle is zero.
        var legacy = LegacyValue(focusHwnd);
        if (!string.IsNullOrEmpty(legacy)) return new UiaRead(legacy, true, "msaa");

        return new UiaRead(string.IsNullOrEmpty(fallback) ? null : fallback, false, "name");
    }

    private static bool IsPassword(AutomationElement el)
    {
        try { return el.Current.IsPassword; } catch (Exception) { return false; }
    }

    /// <summary>Allow-list: only editable input surfaces count. Everything else is
    /// Word/Excel/canvas/terminal content we must never scan or replace.</summary>
    private static bool IsTextInput(AutomationElement el)
    {
        try
        {
            if (IsEditable(el)) return true;
            if (el.TryGetCurrentPattern(TextPattern.Pattern, out _))
            {
                var t = el.Current.ControlType;
                // With a text pattern present, only these control types count, so a text-bearing
                // element of any other type is rejected.
                return t == ControlType.Edit || t == ControlType.Document
                    || t == ControlType.Group || t == ControlType.Custom || t == ControlType.Pane;
            }
            return false;
        }
        catch (Exception) { return false; }
    }

    private static bool IsEditable(AutomationElement el)
    {
        try
        {
            if (el.Current.ControlType == ControlType.Edit) return true;
            // Otherwise, a value pattern that is not read-only also makes the element editable.
            if (el.TryGetCurrentPattern(ValuePattern.Pattern, out var vp)
                && vp is ValuePattern v && !v.Current.IsReadOnly)
                return true;
        }
        catch (Exception) { }
        return false;
    }

    private static bool TryRead(AutomationElement el, out string? text, out string method)
    {
        text = ""; method = "";
        try
        {
            // The value pattern wins when it is non-empty. The text pattern is tried next and must
            // contain non-whitespace. GetText(-1) reads the whole document range with no length
            // limit.
            if (el.TryGetCurrentPattern(ValuePattern.Pattern, out var vp) && vp is ValuePattern v)
            {
                var val = v.Current.Value;
                if (!string.IsNullOrEmpty(val)) { text = val; method = "value"; return true; }
            }
        }
        catch (Exception) { }
        try
        {
            if (el.TryGetCurrentPattern(TextPattern.Pattern, out var tp) && tp is TextPattern tpp)
            {
                var all = tpp.DocumentRange.GetText(-1);
                if (!string.IsNullOrWhiteSpace(all)) { text = all; method = "text"; return true; }
            }
        }
        catch (Exception) { }
        return false;
    }

    private static string? LegacyValue(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        try
        {
            // A nonzero HRESULT, or an object that is not IAccessible, ends the MSAA read with
            // null.
            if (AccessibleObjectFromWindow(hwnd, OBJID_CLIENT, ref IID_IAccessible, out object obj) != 0
                || obj is not Accessibility.IAccessible acc) return null;
            object? focus = null;
            var owner = acc;
            try { focus = acc.accFocus; } catch (Exception) { }
            // Follows accFocus down at most four levels and returns the first non-empty value read
            // with child id 0, meaning the object itself. It stops when the focus is not an object
            // or stops moving deeper. owner keeps the object that produced the current focus.
            for (int depth = 0; depth < 4; depth++)
            {
                if (focus is not Accessibility.IAccessible child) break;
                string? val = null;
                try { val = child.get_accValue(0); } catch (Exception) { }
                if (!string.IsNullOrEmpty(val)) return val;
                object? deeper = null;
                try { deeper = child.accFocus; } catch (Exception) { }
                if (deeper is null || deeper == child) break;
                owner = child;
                focus = deeper;
            }
            // accFocus can return a simple child id instead of an object. That value is then read
            // from the object that returned the id.
            if (focus is int childId)
            {
                try { var v = owner.get_accValue(childId); if (!string.IsNullOrEmpty(v)) return v; }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>In-place repair via ValuePattern. Only editable targets.</summary>
    public static bool TrySetFocusedText(string newText)
    {
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused is null) return false;
            // Writes to whatever has focus at call time, and only through a writable value
            // pattern. A true result means SetValue did not throw.
            if (focused.TryGetCurrentPattern(ValuePattern.Pattern, out var vp) && vp is ValuePattern v)
            {
                if (v.Current.IsReadOnly) return false;
                v.SetValue(newText);
                return true;
            }
        }
        catch (Exception) { }
        return false;
    }
}
