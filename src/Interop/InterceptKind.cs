namespace BravoVel.Desktop.Interop;

/// <summary>The input the keyboard hook holds back for a scan.</summary>
public enum InterceptKind { EnterPrompt, PasteClipboard }
