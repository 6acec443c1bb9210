/*
 * Chooses a password store for the running operating system and implements three of them behind
 * ICredentialStore, each keyed by an account string. The three are a per-process dictionary, the
 * Windows Credential Manager through advapi32 calls, and the macOS Keychain through the security
 * command-line tool. Callers get a store from ForCurrentOs, then call Read, Write and Delete by
 * account. Read returns null when nothing is found. A failed write throws
 * InvalidOperationException with a localized message, while delete results are ignored.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Bouquetier.Box;

public static class CredentialStores
{
    /// <summary>The service name under which passwords are stored in the Credential Manager.</summary>
    public const string Service = "Bouquetier";

    /// <summary>
    /// The store for the operating system we are actually running on. Anything that is
    /// neither Windows nor macOS falls back to memory only: the password is asked for
    /// again and nothing is written down.
    /// </summary>
    public static ICredentialStore ForCurrentOs() =>
        OperatingSystem.IsWindows() ? new WindowsCredentialStore() :
        OperatingSystem.IsMacOS() ? new MacKeychainStore() : new MemoryCredentialStore();
}

/// <summary>
/// Nothing is persisted; the password of every box is kept for the lifetime of the
/// process only, which serves platforms without a credential API.
/// </summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    private readonly Dictionary<string, string> _values = [];

    /// <summary>
    /// GetValueOrDefault yields null for an unknown account, the same answer the persistent stores
    /// give when nothing is stored.
    /// </summary>
    public string? Read(string account) => _values.GetValueOrDefault(account);
    public void Write(string account, string password) => _values[account] = password;
    /// <summary>
    /// Removing an account that was never written does nothing.
    /// </summary>
    public void Delete(string account) => _values.Remove(account);
    public bool IsPersistent => false;
}

/// <summary>Windows Credential Manager, generic credential, local machine persistence.</summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// Every call passes this type, so read, write and delete all address the same generic
    /// credential.
    /// </summary>
    const uint CRED_TYPE_GENERIC = 1;
    const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    static extern void CredFree(nint buffer);

    /// <summary>
    /// Mirrors the Win32 CREDENTIALW layout field by field, with strings marshalled as UTF-16
    /// pointers, so field order and types must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    public bool IsPersistent => true;

    /// <summary>
    /// For account "box1" the target is "Bouquetier/box1"; all three operations build it the same
    /// way.
    /// </summary>
    static string Target(string account) => CredentialStores.Service + "/" + account;

    public string? Read(string account)
    {
        // A failed read, including a missing credential, returns null before the try, so CredFree
        // only runs on a pointer the call actually filled.
        if (!CredRead(Target(account), CRED_TYPE_GENERIC, 0, out var ptr)) return null;
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // A stored empty password comes back as "" rather than null, which keeps it distinct
            // from a missing credential.
            if (c.CredentialBlobSize == 0 || c.CredentialBlob == nint.Zero) return "";
            // The blob size counts bytes of UTF-16, so a 10-byte blob yields 5 characters.
            return Marshal.PtrToStringUni(c.CredentialBlob, (int)c.CredentialBlobSize / 2);
        }
        finally { CredFree(ptr); }
    }

    public void Write(string account, string password)
    {
        // UTF-16 without a terminator, matching the halving of the byte count in Read.
        var bytes = Encoding.Unicode.GetBytes(password);
        nint blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var c = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Target(account),
                UserName = account,
                CredentialBlob = blob,
                CredentialBlobSize = (uint)bytes.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            // GetLastWin32Error is meaningful here because the import sets SetLastError.
            if (!CredWrite(ref c, 0))
                throw new InvalidOperationException(Core.Loc.F("Passwort konnte nicht gespeichert werden (Fehler %@).", Marshal.GetLastWin32Error()));
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    /// <summary>
    /// The result is ignored, so deleting a missing credential is silent.
    /// </summary>
    public void Delete(string account) => CredDelete(Target(account), CRED_TYPE_GENERIC, 0);
}

/// <summary>
/// macOS Keychain via the <c>security</c> tool.
/// </summary>
public sealed class MacKeychainStore : ICredentialStore
{
    /// <summary>
    /// Keychain items use this service name, not CredentialStores.Service.
    /// </summary>
    const string Service = "Bouquetier-Windows";

    public bool IsPersistent => true;

    public string? Read(string account)
    {
        var (code, output) = Run("find-generic-password", "-s", Service, "-a", account, "-w");
        // With -w the tool prints just the password plus a newline; any nonzero exit, such as a
        // missing item, becomes null.
        return code == 0 ? output.TrimEnd('\n') : null;
    }

    public void Write(string account, string password)
    {
        // -U updates an existing item for the same service and account instead of failing.
        var (code, output) = Run("add-generic-password", "-U", "-s", Service, "-a", account, "-w", password);
        if (code != 0) throw new InvalidOperationException(Core.Loc.F("Passwort konnte nicht im Schlüsselbund gespeichert werden: %@", output));
    }

    public void Delete(string account)
    {
        Run("delete-generic-password", "-s", Service, "-a", account);
    }

    static (int Code, string Output) Run(params string[] args)
    {
        // ArgumentList hands each argument over separately, so no shell quoting is involved.
        var psi = new ProcessStartInfo("/usr/bin/security") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        // Standard error is read and dropped; callers only see standard output.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }
}
