using System.Security.Cryptography;
using System.Text;

namespace PTM2.Utils
{
    public static class Crypto
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        /// <returns>the MD5 hash of the UTF-8 text as lowercase hex, safe in file names</returns>
        public static string HashMd5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>
        /// Encrypts the UTF-8 text with ChaCha20-Poly1305 under the SHA-256 of key.
        /// </summary>
        /// <returns>a random nonce, then the cipher text, then the authentication tag</returns>
        public static byte[] ChaCha20Encrypt(string plaintext, string key)
        {
            byte[] input = Encoding.UTF8.GetBytes(plaintext);
            byte[] output = new byte[NonceSize + input.Length + TagSize];
            Span<byte> nonce = output.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var cipher = new ChaCha20Poly1305(DeriveKey(key));
            cipher.Encrypt(nonce, input, output.AsSpan(NonceSize, input.Length), output.AsSpan(NonceSize + input.Length));
            return output;
        }

        /// <summary>
        /// Reverses ChaCha20Encrypt.
        /// </summary>
        /// <exception cref="AuthenticationTagMismatchException">wrong key or altered data</exception>
        public static string ChaCha20Decrypt(byte[] data, string key)
        {
            int length = data.Length - NonceSize - TagSize;
            byte[] output = new byte[length];
            using var cipher = new ChaCha20Poly1305(DeriveKey(key));
            cipher.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, length), data.AsSpan(NonceSize + length), output);
            return Encoding.UTF8.GetString(output);
        }

        private static byte[] DeriveKey(string key)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }
    }
}
