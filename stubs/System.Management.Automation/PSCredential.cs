// Stand-in for Windows PowerShell 5.1's System.Management.Automation: PSCredential and the two enums of
// PSHostUserInterface.PromptForCredential. A credential goes to the PowerShell 7 host (stubs/PowerShellHost)
// as user name and password and is a PSCredential again there.
using System.Runtime.InteropServices;
using System.Security;

namespace System.Management.Automation
{
    public sealed class PSCredential
    {
        private readonly string _userName;
        private readonly SecureString _password;

        public PSCredential(string userName, SecureString password)
        {
            _userName = userName;
            _password = password;
        }

        internal string UserName
        {
            get { return _userName; }
        }

        internal SecureString Password
        {
            get { return _password; }
        }

        internal static string ToPlainText(SecureString secure)
        {
            if (secure == null) return string.Empty;
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try { return Marshal.PtrToStringUni(text); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(text); }
        }

        internal static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (char c in text ?? string.Empty) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }

    [Flags]
    public enum PSCredentialTypes
    {
        Generic = 1,
        Domain = 2,
        Default = Generic | Domain,
    }

    [Flags]
    public enum PSCredentialUIOptions
    {
        None = 0,
        ValidateUserNameSyntax = 1,
        AlwaysPrompt = 2,
        ReadOnlyUserName = 4,
        Default = ValidateUserNameSyntax,
    }
}
