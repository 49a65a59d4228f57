/*
 * The per-user key that the index process gets in com.belmetra.key: 32 random bytes, made once,
 * kept in the data folder protected with DPAPI for the current user, and returned as Base64.
 */
using System.Security.Cryptography;

namespace Belmetra.Client
{
    internal static class MasterKeyStore
    {
        private static readonly object keyLock = new object();
        private static string key;

        public static string GetOrCreate()
        {
            lock (keyLock)
            {
                if (key != null)
                {
                    return key;
                }
                var keyFile = Path.Combine(Base.GetPaths().dataPath, "master.key");
                try
                {
                    if (File.Exists(keyFile))
                    {
                        key = Convert.ToBase64String(ProtectedData.Unprotect(File.ReadAllBytes(keyFile), null, DataProtectionScope.CurrentUser));
                        return key;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Error reading the master key, making a new one", ex);
                }
                byte[] bytes = RandomNumberGenerator.GetBytes(32);
                Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
                File.WriteAllBytes(keyFile, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
                key = Convert.ToBase64String(bytes);
                return key;
            }
        }
    }
}
