/*
 * Holds the app's named UI colors as one immutable record, with flags for dark and high-contrast.
 * Two static instances give fixed dark and light sets parsed from hex strings by Theme.Hex.
 * FromSystem builds a high-contrast set at call time from the current SystemColors values, so
 * calling it again after the system colors change yields a new set. Lum sets that set's Dark flag.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Color palette. There is a fixed dark set and a fixed light set. A high-contrast set is built
/// from the system colors (<see cref="FromSystem"/>).
/// </summary>
public sealed record Palette(
    bool Dark,
    bool HighContrast,
    Color Bg, Color Surface, Color SurfaceHover, Color Surface2, Color ControlHover, Color ControlPressed,
    Color Border, Color ControlStroke, Color Strong, Color Flyout,
    Color Text, Color Muted, Color Faint,
    Color Accent, Color AccentHover, Color AccentPressed, Color OnAccent, Color AccentText, Color AccentSubtle,
    Color Green, Color Red, Color Amber, Color DangerText,
    Color Focus, Color Hover, Color Selected)
{
    /// <summary>
    /// High-contrast palette built from the system colors (<see cref="SystemColors"/>).
    /// It counts as dark when the window color's luminance is below one half.
    /// </summary>
    public static Palette FromSystem()
    {
        // Every background, surface, hover, pressed and selected role takes the window color, so
        // those states do not change the background in high contrast.
        Color window = SystemColors.WindowColor;
        Color text = SystemColors.WindowTextColor;
        Color highlight = SystemColors.HighlightColor;
        Color highlightText = SystemColors.HighlightTextColor;
        // HotTrack is used only for AccentText and GrayText only for Faint; all other text,
        // border, focus and status roles share the window text color.
        Color hotTrack = SystemColors.HotTrackColor;
        Color grayText = SystemColors.GrayTextColor;
        // Dark follows the window color, not the text color: a black window gives luminance 0, so
        // Dark is true, and a white window gives 1.0, so Dark is false.
        return new Palette(
            Dark: Lum(window) < 0.5, HighContrast: true,
            Bg: window,
            Surface: window, SurfaceHover: window, Surface2: window,
            ControlHover: window, ControlPressed: window,
            Border: text, ControlStroke: text, Strong: text,
            Flyout: window,
            Text: text, Muted: text, Faint: grayText,
            Accent: highlight, AccentHover: highlight, AccentPressed: highlight,
            OnAccent: highlightText, AccentText: hotTrack, AccentSubtle: window,
            Green: text, Red: text, Amber: text, DangerText: text,
            Focus: text, Hover: window, Selected: window);
    }

    /// <summary>
    /// Weights each raw 0–255 channel by the Rec. 709 luma coefficients, which sum to 1, then
    /// divides by 255 to get a result from 0 to 1. Pure blue (0,0,255) gives 0.0722, so it counts
    /// as dark.
    /// </summary>
    private static double Lum(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255d;

    /// <summary>
    /// Accent hover and pressed shades step darker from the base accent. OnAccent is near-black so
    /// text stays readable on the light accent.
    /// </summary>
    public static readonly Palette DarkPalette = new(
        Dark: true, HighContrast: false,
        Bg: Theme.Hex("#202020"),
        Surface: Theme.Hex("#2b2b2b"), SurfaceHover: Theme.Hex("#323232"), Surface2: Theme.Hex("#373737"),
        ControlHover: Theme.Hex("#3e3e3e"), ControlPressed: Theme.Hex("#313131"),
        Border: Theme.Hex("#363636"), ControlStroke: Theme.Hex("#4a4a4a"), Strong: Theme.Hex("#9a9a9a"),
        Flyout: Theme.Hex("#2c2c2c"),
        Text: Theme.Hex("#ffffff"), Muted: Theme.Hex("#c9c9c9"), Faint: Theme.Hex("#9d9d9d"),
        Accent: Theme.Hex("#6aa8ff"), AccentHover: Theme.Hex("#5e9cf3"), AccentPressed: Theme.Hex("#5390e6"),
        OnAccent: Theme.Hex("#0b0b0b"), AccentText: Theme.Hex("#8cbcff"), AccentSubtle: Theme.Hex("#26364d"),
        Green: Theme.Hex("#6ccb5f"), Red: Theme.Hex("#ff99a4"), Amber: Theme.Hex("#f5c451"), DangerText: Theme.Hex("#ff99a4"),
        Focus: Theme.Hex("#ffffff"), Hover: Theme.Hex("#2d2d2d"), Selected: Theme.Hex("#333333"));

    /// <summary>
    /// Accent hover and pressed shades step lighter from the base accent, the reverse of the dark
    /// set. Red and DangerText share one value, as they do in the dark set.
    /// </summary>
    public static readonly Palette LightPalette = new(
        Dark: false, HighContrast: false,
        Bg: Theme.Hex("#f3f3f3"),
        Surface: Theme.Hex("#fbfbfb"), SurfaceHover: Theme.Hex("#f6f6f6"), Surface2: Theme.Hex("#ffffff"),
        ControlHover: Theme.Hex("#f8f8f8"), ControlPressed: Theme.Hex("#f1f1f1"),
        Border: Theme.Hex("#e3e3e3"), ControlStroke: Theme.Hex("#cfcfcf"), Strong: Theme.Hex("#767676"),
        Flyout: Theme.Hex("#fcfcfc"),
        Text: Theme.Hex("#1b1b1b"), Muted: Theme.Hex("#5a5a5a"), Faint: Theme.Hex("#6b6b6b"),
        Accent: Theme.Hex("#2563eb"), AccentHover: Theme.Hex("#3a73ee"), AccentPressed: Theme.Hex("#4b80ef"),
        OnAccent: Theme.Hex("#ffffff"), AccentText: Theme.Hex("#1d4ed8"), AccentSubtle: Theme.Hex("#e3ecfd"),
        Green: Theme.Hex("#0f7b0f"), Red: Theme.Hex("#c42b1c"), Amber: Theme.Hex("#9d5d00"), DangerText: Theme.Hex("#c42b1c"),
        Focus: Theme.Hex("#1b1b1b"), Hover: Theme.Hex("#eaeaea"), Selected: Theme.Hex("#e6e6e6"));
}
