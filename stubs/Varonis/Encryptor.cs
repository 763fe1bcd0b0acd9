// Stand-in for the maker's Varonis.Security.Cryptography: the value is the base64 of a DPAPI blob (LocalMachine scope).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Varonis.Security.Cryptography
{
    public static class Encryptor
    {
        public static string Decrypt(string encrypted)
        {
            byte[] blob = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(blob);
        }
    }
}
