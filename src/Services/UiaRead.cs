namespace BravoVel.Desktop.Services;

/// <summary>
/// One read of the focused control (<see cref="UiaReader.ReadFocused"/>). <paramref name="Ok"/> is
/// true only for the field's own content; <paramref name="Method"/> says how it was read, or why
/// not (<see cref="UiaReader.Password"/>, <see cref="UiaReader.NotEditable"/>, "timeout").
/// </summary>
public sealed record UiaRead(string? Text, bool Ok, string Method);
