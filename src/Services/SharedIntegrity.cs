using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace BravoVel.Desktop.Services;

/// <summary>
/// HMAC-SHA256 signatures on the files shared with the browser extension, so a process that can
/// write the user's folder but not read the per-install key cannot forge settings, heartbeats or
/// links. The key is DPAPI-protected at rest on Windows and the files are owner-only.
/// </summary>
public static class SharedIntegrity
{
    public enum Check { Valid, NoKey, Legacy, Unsigned, Invalid }

    public static string KeyPath => Path.Combine(SettingsStore.Dir, "integrity.key");

    private static readonly object Gate = new();
    // Cached per path: the self-tests move SettingsStore.Dir without calling Reset.
    private static string? _cachedPath;
    private static byte[]? _cachedKey;

    public static void Reset()
    {
        lock (Gate) { _cachedPath = null; _cachedKey = null; }
    }

    /// <summary>The 32-byte key, created on first use.</summary>
    public static byte[]? Key() => Load(create: true);

    private static byte[]? Load(bool create)
    {
        var path = KeyPath;
        lock (Gate)
        {
            if (_cachedPath == path && _cachedKey is not null) return _cachedKey;
            byte[]? key = null;
            if (File.Exists(path)) key = Unprotect(File.ReadAllBytes(path));
            else if (create)
            {
                key = RandomNumberGenerator.GetBytes(32);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, Protect(key));
                RestrictToCurrentUser(path);
            }
            if (key is { Length: 32 }) { _cachedPath = path; _cachedKey = key; return key; }
            return null;
        }
    }

    // Outside Windows there is no DPAPI: the key file holds the key as Base64, owner-only.
    private static byte[] Protect(byte[] key) =>
        OperatingSystem.IsWindows() ? DpapiProtect(key) : Encoding.ASCII.GetBytes(Convert.ToBase64String(key));

    private static byte[]? Unprotect(byte[] stored)
    {
        try { return OperatingSystem.IsWindows() ? DpapiUnprotect(stored) : Convert.FromBase64String(Encoding.ASCII.GetString(stored)); }
        catch { return null; }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] DpapiProtect(byte[] key) => ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] DpapiUnprotect(byte[] stored) => ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);

    public static string Sign(string canonical, string path) =>
        Convert.ToBase64String(HMACSHA256.HashData(Key() ?? throw new InvalidOperationException("No integrity key"), Encoding.UTF8.GetBytes(canonical)));

    /// <summary>
    /// Checks a file's signature without creating a key. An unsigned file last written before the
    /// key existed is Legacy: it predates signing and is accepted once.
    /// </summary>
    public static Check Verify(string canonical, string? sig, string path)
    {
        if (!File.Exists(KeyPath)) return Check.NoKey;
        var key = Load(create: false);
        if (key is null) return Check.Invalid;
        if (string.IsNullOrEmpty(sig))
            return File.GetLastWriteTimeUtc(path) < File.GetCreationTimeUtc(KeyPath) ? Check.Legacy : Check.Unsigned;
        byte[] given;
        try { given = Convert.FromBase64String(sig); } catch { return Check.Invalid; }
        return CryptographicOperations.FixedTimeEquals(given, HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)))
            ? Check.Valid : Check.Invalid;
    }

    public static bool Acceptable(Check c) => c is Check.Valid or Check.NoKey or Check.Legacy;

    /// <summary>Makes the file readable and writable by the current user only; never throws.</summary>
    public static void RestrictToCurrentUser(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows()) RestrictAcl(path);
            else File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) { OpsLog.Error("integrity.restrictFailed", ex, new { File = Path.GetFileName(path) }); }
    }

    public static bool IsOwnerOnly(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return AclIsOwnerOnly(path);
            const UnixFileMode others = UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                                        | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
            return (File.GetUnixFileMode(path) & others) == 0;
        }
        catch { return false; }
    }

    [SupportedOSPlatform("windows")]
    private static void RestrictAcl(string path)
    {
        var fi = new FileInfo(path);
        var acl = new FileSecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl, AccessControlType.Allow));
        fi.SetAccessControl(acl);
    }

    [SupportedOSPlatform("windows")]
    private static bool AclIsOwnerOnly(string path)
    {
        var acl = new FileInfo(path).GetAccessControl();
        var me = WindowsIdentity.GetCurrent().User!;
        var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
        return acl.AreAccessRulesProtected && rules.Count > 0 && rules.All(r => r.IdentityReference.Equals(me));
    }
}
