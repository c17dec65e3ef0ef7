using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace EmailDesk;

/// <summary>
/// Passwords in the Windows Credential Manager, as generic credentials, the secret stored as
/// UTF-16 the way Windows programs store it (so the older program's saved passwords read back too).
/// </summary>
public static class CredentialStore
{
    const uint CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2;
    const int ERROR_NOT_FOUND = 1168;

    /// <summary>The saved secret, or null when nothing is saved under the target.</summary>
    public static string? Read(string target)
    {
        if (!CredReadW(target, CRED_TYPE_GENERIC, 0, out IntPtr found))
        {
            int error = Marshal.GetLastWin32Error();
            if (error == ERROR_NOT_FOUND) return null;
            throw new Win32Exception(error);
        }
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(found);
            var secret = new byte[c.CredentialBlobSize];
            if (secret.Length > 0) Marshal.Copy(c.CredentialBlob, secret, 0, secret.Length);
            return Encoding.Unicode.GetString(secret);
        }
        finally { CredFree(found); }
    }

    /// <summary>Saves the secret, replacing what the target held.</summary>
    public static void Save(string target, string userName, string secret)
    {
        byte[] blob = Encoding.Unicode.GetBytes(secret);
        IntPtr copy = Marshal.AllocHGlobal(Math.Max(1, blob.Length));
        try
        {
            Marshal.Copy(blob, 0, copy, blob.Length);
            var c = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                UserName = userName,
                CredentialBlob = copy,
                CredentialBlobSize = (uint)blob.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            if (!CredWriteW(ref c, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(copy); }
    }

    /// <summary>Removes what the target holds; nothing saved there is no error.</summary>
    public static void Delete(string target)
    {
        if (!CredDeleteW(target, CRED_TYPE_GENERIC, 0) && Marshal.GetLastWin32Error() is int error and not ERROR_NOT_FOUND)
            throw new Win32Exception(error);
    }

    // CREDENTIALW. The strings are marshalled as UTF-16 (CharSet.Unicode), which is what Windows
    // takes and also what Mono passes on other systems.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDeleteW(string target, uint type, uint flags);
    [DllImport("advapi32.dll")]
    static extern void CredFree(IntPtr buffer);
}
