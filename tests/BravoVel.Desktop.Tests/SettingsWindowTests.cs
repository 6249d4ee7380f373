namespace BravoVel.Desktop.Tests;

/// <summary>The settings window's logic beneath WPF: its search and the lists typed into its fields.</summary>
public class SettingsWindowTests
{
    [Theory]
    [InlineData("usb print", true)]        // words in any order, across title and hint
    [InlineData("CLIPBOARD", true)]        // case ignored
    [InlineData("resume", true)]           // accents ignored: "Résumé"
    [InlineData("usb phone", false)]       // every word must be found
    public void Search_matches_every_word_in_title_or_hint(string query, bool found) =>
        Assert.Equal(found, SettingsText.Matches(query, "Clipboard and USB", "Checks what you print or paste into a Résumé."));

    [Fact]
    public void Document_editors_field_decides_what_Enter_does()
    {
        var s = new AppSettings();
        // WINWORD, a default editor, is left out; slack is added.
        var typed = SettingsText.Split("slack, " + string.Join(", ", MonitorPolicy.DefaultDocumentApps.Where(a => a != "WINWORD")));
        SettingsText.SetDocumentApps(s, typed);

        Assert.Equal(typed.Order(), SettingsText.DocumentApps(s).Order());
        EnterMode Mode(string app) => MonitorPolicy.EnterModeFor(new MonitorContext(app, app, app, [app]), MonitorMatch.Listed, s.EnterModes);
        Assert.Equal(EnterMode.Chat, Mode("WINWORD"));
        Assert.Equal(EnterMode.Document, Mode("slack"));
        Assert.Equal(EnterMode.Document, Mode("EXCEL"));
        Assert.Equal(EnterMode.Chat, Mode("claude"));
    }
}
