/*
 * Keeps one login in the Windows Credential Manager through advapi32 P/Invoke, always under the
 * same target and the generic type. The password travels as a UTF-16 blob: StoreCredentials puts
 * it in unmanaged memory for CredWrite, and RetrieveCredentials decodes what CredRead returns and
 * then frees it with CredFree.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TimeNetConnector.Util
{
    /// <summary>
    /// Thrown by RetrieveCredentials whenever CredRead returns false, whether nothing is stored or
    /// the read fails, so callers must catch it instead of testing for null.
    /// </summary>
    public class NoStoredCredentialsException : Exception
    {
        public NoStoredCredentialsException(string message) : base(message)
        {
        }
    }

    /**
     * Keeps the login of "stay logged in" in the Windows Credential Manager (a generic credential of the current user).
     */
    public class CredentialManager
    {
        private const string _TARGET = "TimeNetConnector";
        private const int _CRED_TYPE_GENERIC = 1;
        private const int _CRED_PERSIST_LOCAL_MACHINE = 2;

        public class Credentials
        {
            private readonly string _username;
            private readonly string _password;

            public Credentials(string username, string password)
            {
                _username = username;
                _password = password;
            }

            public string GetUsername()
            {
                return _username;
            }

            public string GetPassword()
            {
                return _password;
            }
        }

        /// <summary>
        /// Mirrors the Win32 CREDENTIALW struct. Sequential layout and Unicode strings let
        /// PtrToStructure and CredWrite match the native fields, so the field order must not
        /// change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        /// <summary>
        /// CredRead allocates the returned buffer itself, so that buffer must be released with
        /// CredFree, not with Marshal.FreeHGlobal.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        public static Credentials RetrieveCredentials()
        {
            IntPtr pointer;
            if (!CredRead(_TARGET, _CRED_TYPE_GENERIC, 0, out pointer))
            {
                throw new NoStoredCredentialsException("No credentials stored for " + _TARGET);
            }
            try
            {
                Credential credential = (Credential)Marshal.PtrToStructure(pointer, typeof(Credential));
                // CredentialBlobSize counts bytes and the blob is UTF-16, so halving it gives the
                // character count; for example, a 16-byte blob yields 8 characters.
                string password = Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
                return new Credentials(credential.UserName, password);
            }
            finally
            {
                // PtrToStructure and PtrToStringUni have already copied the strings into managed
                // memory, so freeing the native buffer here leaves the returned result intact.
                CredFree(pointer);
            }
        }

        public static bool StoreCredentials(Credentials credentials)
        {
            byte[] password = Encoding.Unicode.GetBytes(credentials.GetPassword());
            // CredWrite reads the password through a pointer, so the bytes are copied into
            // unmanaged memory, which is freed once the call returns.
            IntPtr blob = Marshal.AllocHGlobal(password.Length);
            try
            {
                Marshal.Copy(password, 0, blob, password.Length);
                Credential credential = new Credential
                {
                    Type = _CRED_TYPE_GENERIC,
                    TargetName = _TARGET,
                    UserName = credentials.GetUsername(),
                    CredentialBlob = blob,
                    CredentialBlobSize = password.Length,
                    Persist = _CRED_PERSIST_LOCAL_MACHINE
                };
                // A write with the same target and type replaces any stored entry. A failed write
                // returns false rather than throwing an exception.
                return CredWrite(ref credential, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(blob);
            }
        }

        /// <summary>
        /// The result is ignored, so deleting when nothing is stored passes silently.
        /// </summary>
        public static void DeleteCredentials()
        {
            CredDelete(_TARGET, _CRED_TYPE_GENERIC, 0);
        }
    }
}
