namespace BravoVel.Desktop.Services;

/// <summary>
/// The keyboard side of the family monitor. The App implements it, because it owns the keyboard
/// hook and marks the keys it sends as its own.
/// </summary>
public interface IFamilyKeys
{
    /// <summary>When the user last typed into a field (UTC). Enter and the keys the App sends
    /// itself don't count.</summary>
    DateTimeOffset LastTyped { get; }

    /// <summary>Select all and delete in the focused field.</summary>
    void ClearField();
}

/// <summary>
/// Reads the focused field for the family monitor and clears it through <see cref="Keys"/>. A
/// password box is reported as such and never read. On Windows the focus and the text come from
/// ProcessContext and UiaReader (FamilyFieldReader.Windows.cs).
/// </summary>
public sealed partial class FamilyFieldReader
{
    public IFamilyKeys? Keys { get; init; }

    /// <summary>The window that holds the keyboard focus.</summary>
    public Func<IntPtr>? Focus { get; init; }

    /// <summary>The focused field's text, whether it could be read, and whether it is a password
    /// box (then it is not read).</summary>
    public Func<IntPtr, (string? Text, bool Readable, bool Password)>? Read { get; init; }

    /// <summary>Empty the focused field. Throws when there are no keys to do it with.</summary>
    public void Clear() => (Keys ?? throw new InvalidOperationException("No keys to clear the field.")).ClearField();
}
