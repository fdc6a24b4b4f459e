/*
 * Protects text with Windows DPAPI and returns it as Base64, and reverses that. Both directions
 * use the same fixed entropy bytes, so a value can only be unprotected with that same entropy.
 * Protection errors give an empty string instead of an exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MelvoLix
{
    class CryptoUtility
    {
        internal string EncryptData(string dataToEncrypt)
        {
            return EncryptData(Encoding.UTF8.GetBytes(dataToEncrypt));
        }

        private string EncryptData(byte[] dataToEncrypt)
        {
            try
            {
                // Generate additional entropy
                byte[] entropy = Encoding.UTF8.GetBytes("<DECRYPT_ENTROPY_PLACEHOLDER>");

                // LocalMachine scope lets any account on this computer unprotect the data, but not
                // a different computer.
                byte[] ciphertext = ProtectedData.Protect(dataToEncrypt, entropy,
                DataProtectionScope.LocalMachine);

                return Convert.ToBase64String(ciphertext);
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }

        internal string DecryptData(string ciphertextString)
        {
            try
            {
                // Text that is not valid Base64 throws FormatException, which the catch below does
                // not handle.
                byte[] ciphertext = Convert.FromBase64String(ciphertextString);

                // Generate additional entropy
                byte[] entropy = Encoding.UTF8.GetBytes("<DECRYPT_ENTROPY_PLACEHOLDER>");

                byte[] plaintext = ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plaintext);
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }
    }
}
