// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), built into the plug-in
// only off Windows, where the real package throws. Data is sealed with AES-GCM under a random key
// kept in a per-user file that only its owner can read; the entropy is the associated data.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope { CurrentUser, LocalMachine }

    public static class ProtectedData
    {
        private static readonly object KeyGate = new object();

        /// <summary>
        /// The scope argument is ignored in this stub, so LocalMachine seals data under the same
        /// per-user key as CurrentUser, unlike Windows DPAPI, where LocalMachine data can be
        /// unprotected by any account on the machine.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var sealedData = new byte[userData.Length];
            var tag = new byte[16];
            using (var aes = new AesGcm(UserKey(), 16)) aes.Encrypt(nonce, userData, sealedData, tag, optionalEntropy);
            var result = new byte[12 + 16 + sealedData.Length];
            nonce.CopyTo(result, 0); tag.CopyTo(result, 12); sealedData.CopyTo(result, 28);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < 28) throw new CryptographicException("The data is not protected data.");
            var plain = new byte[encryptedData.Length - 28];
            using (var aes = new AesGcm(UserKey(), 16))
                aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
            return plain;
        }

        private static byte[] UserKey()
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dpapi-standin");
            var path = Path.Combine(directory, "user.key");
            lock (KeyGate)
            {
                if (File.Exists(path)) return File.ReadAllBytes(path);
                Directory.CreateDirectory(directory);
                var key = RandomNumberGenerator.GetBytes(32);
                var temporary = path + "." + Guid.NewGuid().ToString("N");
                using (var stream = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                { stream.Write(key); stream.Flush(true); }
                try { File.Move(temporary, path); }
                catch (IOException) { File.Delete(temporary); return File.ReadAllBytes(path); }
                return key;
            }
        }
    }
}
