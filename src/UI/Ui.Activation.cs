using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BravoVel.Desktop.UI;

/// Friendly keyboard and mouse activation with a focus ring for non-button elements.
public static partial class Ui
{
    /// Makes a non-button element behave like a button with a visible focus ring (click, Enter/Space, Tab).
    public static void Activatable(FrameworkElement el, Action act)
    {
        // Focusable puts the element in the Tab order. Without the focus style, keyboard focus
        // would be invisible.
        el.Focusable = true; el.FocusVisualStyle = (Style)Theme.Styles["VG.Focus"];
        // Acting on release and marking the event handled keeps an Activatable ancestor from
        // firing too.
        el.MouseLeftButtonUp += (_, e) => { e.Handled = true; act(); };
        // KeyDown repeats while the key is held, so act can run several times. Other keys keep
        // bubbling.
        el.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { e.Handled = true; act(); } };
    }
}
