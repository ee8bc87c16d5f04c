using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BusinessIntelligenceCollection.Collection
{
    /// <summary>
    /// The encryption of recorded files: AES with the SHA-256 of the device id as key. Each call
    /// takes a fresh IV, kept in front of the cipher text; the whole is Base64 and ends in a line
    /// break, so every encrypted string is a line of its own in a file.
    /// </summary>
    public class AesDesktopEncryptDecrypt
    {
        private const int IVLength = 16;
        private readonly byte[] _key;

        public AesDesktopEncryptDecrypt(string deviceId)
        {
            _key = SHA256.HashData(Encoding.UTF8.GetBytes(deviceId ?? string.Empty));
        }

        public Task<string> Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                byte[] iv = RandomNumberGenerator.GetBytes(IVLength);
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv);

                byte[] line = new byte[IVLength + cipher.Length];
                iv.CopyTo(line, 0);
                cipher.CopyTo(line, IVLength);
                return Task.FromResult(Convert.ToBase64String(line) + "\r\n");
            }
        }

        /// <summary>
        /// Reverses Encrypt for one line of a recorded file.
        /// </summary>
        public Task<string> Decrypt(string line)
        {
            byte[] data = Convert.FromBase64String(line.Trim());
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                byte[] plain = aes.DecryptCbc(data.AsSpan(IVLength), data.AsSpan(0, IVLength));
                return Task.FromResult(Encoding.UTF8.GetString(plain));
            }
        }
    }
}
