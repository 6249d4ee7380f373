using BravoVel.Desktop.Interop;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Where the focused field comes from on Windows: the focus window, and its text through UI
/// Automation.
/// </summary>
public sealed partial class FamilyFieldReader
{
    public FamilyFieldReader()
    {
        Focus = ProcessContext.FocusWindow;
        Read = h =>
        {
            var r = UiaReader.ReadFocused(focusHwnd: h);
            // UiaReader names a password box by its method and never fetches its text.
            return r.Method == UiaReader.Password ? (null, false, true) : (r.Ok ? r.Text : null, r.Ok, false);
        };
    }
}
