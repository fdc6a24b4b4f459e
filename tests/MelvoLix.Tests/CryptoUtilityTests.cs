/*
 * Checks that DecryptData returns exactly what EncryptData was given, including a null character
 * and text after it, and returns an empty string for ProtectedData output made with different
 * entropy.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MelvoLix.Tests
{
    public class CryptoUtilityTests
    {
        [Fact]
        public void DecryptDataReadsWhatEncryptDataMadeAndNothingElse()
        {
            CryptoUtility cryptoUtility = new CryptoUtility();
            Assert.Equal("user42\0rest", cryptoUtility.DecryptData(cryptoUtility.EncryptData("user42\0rest")));

            byte[] other = ProtectedData.Protect(Encoding.UTF8.GetBytes("user42"), Encoding.UTF8.GetBytes("other"), DataProtectionScope.LocalMachine);
            Assert.Equal(string.Empty, cryptoUtility.DecryptData(Convert.ToBase64String(other)));
        }
    }
}
