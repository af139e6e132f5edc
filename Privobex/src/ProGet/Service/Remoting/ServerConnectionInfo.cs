/*
 * Holds validated remote PowerShell connection details for one managed server and converts them in
 * both directions. A Servers database row is turned into this type, with its stored password
 * decrypted on the way, and this type is turned into a WSManConnectionInfo. The password is
 * decrypted with DPAPI under the current user and copied into a read-only SecureString. The
 * intermediate byte and char buffers are then zeroed. Both implicit conversions turn a null input
 * into null.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Privobex.PrivobexLib.Util;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Service.Remoting
{
    internal sealed class ServerConnectionInfo
    {
        public ServerConnectionInfo(string address, int port, bool useSSL, string userName, SecureString password)
        {
            if (string.IsNullOrWhiteSpace(address))
                throw new ArgumentNullException("address");
            // The accepted range is 1 to 65535, so 0 and negative ports are rejected.
            if (port <= 0 || port > 65535)
                throw new ArgumentOutOfRangeException("port");
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentNullException("userName");
            if (password == null)
                throw new ArgumentNullException("password");

            this.Address = address;
            this.Port = port;
            this.UseSSL = useSSL;
            this.UserName = userName;
            this.Password = password;
        }

        public string Address { get; private set; }
        public int Port { get; private set; }
        public bool UseSSL { get; private set; }
        public string UserName { get; private set; }
        public SecureString Password { get; private set; }

        public Uri Uri
        {
            get
            {
                return new Uri(string.Format("http{0}://{1}:{2}/wsman", this.UseSSL ? "s" : string.Empty, this.Address, this.Port));
            }
        }

        public static implicit operator WSManConnectionInfo(ServerConnectionInfo info)
        {
            if (ReferenceEquals(info, null))
                return null;

            // The connection uses the standard Microsoft.PowerShell endpoint configuration and
            // authenticates with the stored user name and password.
            return new WSManConnectionInfo(
                info.Uri,
                "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                new PSCredential(info.UserName, info.Password)
            );
        }
        public static implicit operator ServerConnectionInfo(Servers server)
        {
            if (ReferenceEquals(server, null))
                return null;

            // SSL is turned on only when the indicator is exactly "Y"; any other value, including
            // lower-case "y" or null, means plain HTTP.
            return new ServerConnectionInfo(
                server.Server_Address,
                server.Server_Port,
                server.Ssl_Indicator == "Y",
                server.UserName_Text,
                GetSecureString(server.EncryptedPassword_Bytes)
            );
        }

        private static SecureString GetSecureString(byte[] encryptedBytes)
        {
            // The CurrentUser scope means only the Windows account that protected these bytes can
            // decrypt them; under any other account Unprotect throws.
            var bytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);

            try
            {
                var chars = Encoding.UTF8.GetChars(bytes);
                try
                {
                    var ss = new SecureString();
                    foreach (char c in chars)
                        ss.AppendChar(c);

                    // Once it is read-only, later attempts to change the password contents throw.
                    ss.MakeReadOnly();
                    return ss;
                }
                finally
                {
                    if (chars != null)
                        Array.Clear(chars, 0, chars.Length);
                }
            }
            finally
            {
                if (bytes != null)
                    Array.Clear(bytes, 0, bytes.Length);
            }
        }

        public override string ToString()
        {
            return string.Format("{0} at {1}", this.UserName, this.Uri);
        }
    }
}
