/*
 * Protects the master key under a PIN in a file laid out as a 16-byte salt, a 16-byte IV, the AES
 * ciphertext, then a 32-byte HMAC-SHA256 of everything before it. Both keys come from one PBKDF2
 * run over the PIN and salt, with 200000 iterations: the first 32 bytes become the AES key and the
 * next 32 the HMAC key, so creation and recovery must request them in the same order. Recovery
 * checks the HMAC before it decrypts, so a wrong PIN ends in a CryptographicException rather than
 * in wrong key bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace NeuroTrac
{
    /// <summary>
    /// The recovery key file: salt, IV, the master key encrypted with AES under a key derived from
    /// the PIN (PBKDF2), and an HMAC over all of it, so that a wrong PIN is detected.
    /// </summary>
    public static class RecoveryKeyManager
    {
        private const int SaltSize = 16, IvSize = 16, MacSize = 32, Iterations = 200000;

        public static void CreateRecoveryKey(byte[] masterKey, string pin, string filePath)
        {
            var salt = RandomBytes(SaltSize);
            DeriveKeys(pin, salt, out byte[] aesKey, out byte[] macKey);
            using (var aes = Aes.Create())
            {
                // A 32-byte key selects AES-256; mode and padding stay at their defaults, and the
                // decryptor must use the same ones.
                aes.Key = aesKey;
                aes.GenerateIV();
                byte[] encrypted;
                using (var encryptor = aes.CreateEncryptor())
                    encrypted = encryptor.TransformFinalBlock(masterKey, 0, masterKey.Length);
                var content = salt.Concat(aes.IV).Concat(encrypted).ToArray();
                using (var hmac = new HMACSHA256(macKey))
                    File.WriteAllBytes(filePath, content.Concat(hmac.ComputeHash(content)).ToArray());
            }
        }

        public static byte[] RecoverMasterKey(string filePath, string pin)
        {
            var file = File.ReadAllBytes(filePath);
            // Salt, IV and MAC take 64 bytes, so a file of 64 bytes or fewer has no ciphertext and
            // is rejected.
            if (file.Length <= SaltSize + IvSize + MacSize)
                throw new CryptographicException("The recovery file is damaged.");
            var content = file.Take(file.Length - MacSize).ToArray();
            // The salt is the first 16 bytes, so the same PIN derives the same two keys again.
            DeriveKeys(pin, content.Take(SaltSize).ToArray(), out byte[] aesKey, out byte[] macKey);
            using (var hmac = new HMACSHA256(macKey))
                if (!hmac.ComputeHash(content).SequenceEqual(file.Skip(content.Length)))
                    throw new CryptographicException("Invalid PIN or corrupted recovery file.");
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(aesKey, content.Skip(SaltSize).Take(IvSize).ToArray()))
                return decryptor.TransformFinalBlock(content, SaltSize + IvSize, content.Length - SaltSize - IvSize);
        }

        private static void DeriveKeys(string pin, byte[] salt, out byte[] aesKey, out byte[] macKey)
        {
            // Checked on both creation and recovery before the costly derivation, so a null PIN or
            // one outside 4 to 12 characters throws ArgumentException.
            if (pin == null || pin.Length < 4 || pin.Length > 12)
                throw new ArgumentException("The PIN must be 4 to 12 characters long.");
            using (var pbkdf2 = new Rfc2898DeriveBytes(pin, salt, Iterations))
            {
                aesKey = pbkdf2.GetBytes(32);
                macKey = pbkdf2.GetBytes(32);
            }
        }

        internal static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return bytes;
        }
    }
}
