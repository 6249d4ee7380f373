namespace BravoVel.Desktop.Core;

/// <summary>Finding severity. The order matters: values are compared and cast.</summary>
public enum Severity { Low, Medium, High, Critical }

/// <summary>What the clipboard guard found; None means no threat.</summary>
public enum ClipThreatKind { None, MaliciousCommand, BecFraud, SuspiciousUrl }

/// <summary>USB and print control mode. Off is the default.</summary>
public enum DeviceMode { Off, Monitor, Warn, Block }

/// <summary>What device control does with one file or print job.</summary>
public enum DeviceAction { None, Log, Warn, Block }

/// <summary>Where the protection border is drawn; the order is the setup combo's.</summary>
public enum BorderMode { AroundWindow, WholeScreen, Off }

/// <summary>Whether the browser extension covers a browser: None when it is not one or is silent.</summary>
public enum BrowserCoverage { None, Covered, Off }

/// <summary>The answer to a family band, PIN or unlock change.</summary>
public enum FamilyChange { Ok, WrongPin, LockedOut, PinRequired, BadPinFormat, ByPolicy }

/// <summary>Whether family protection acts on the focused input, and if not, why.</summary>
public enum FamilyInput { Off, NoApp, Self, Password, Console, BrowserCovered, Apply }

/// <summary>
/// The choice made in the warning. The default (a window closed without a choice) is Edit, which
/// does not send.
/// </summary>
public enum AlertResult { Edit, Mask, MaskEdit, SendAnyway, NotSensitive, Snoozed, Paused, RemoveFile }
