/*
 * Persists the MSAL user token cache to a file under a given application-data folder, encrypted
 * with Windows DPAPI for the current user. EnableSerialization records the folder and registers
 * the two callbacks. MSAL then loads the file before each cache access and rewrites it after any
 * access that changed the cache.
 */
using System.IO;
using System.Security.Cryptography;

using Microsoft.Identity.Client;


namespace GraphLib
{
    internal static class TokenCacheHelper
    {
        /// <summary>
        /// Serialises reads and writes of the cache file between the two callbacks.
        /// </summary>
        static readonly object FileLock = new object();
        /// <summary>
        /// Shared by both callbacks and set by EnableSerialization, so the most recent call decides
        /// which folder is used.
        /// </summary>
        static string AppDataPath = null;

        public static string CacheFilePath(string localAppData)
        {
            return Path.Combine(localAppData, "msalcache.bin3");
        }

        public static bool CacheFileExists(string appdataPath)
        {
            return File.Exists(CacheFilePath(appdataPath));
        }

        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock ( FileLock )
            {
                byte[] cachecontents;
                if ( File.Exists(CacheFilePath(AppDataPath)) )
                {
                    // CurrentUser scope ties the data to the Windows account that wrote it, so
                    // Unprotect fails for a file written by another user.
                    cachecontents = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath(AppDataPath)), null, DataProtectionScope.CurrentUser);
                } else
                {
                    cachecontents = null;
                }
                // Deserialising null gives MSAL an empty cache when no file exists yet.
                args.TokenCache.DeserializeMsalV3(cachecontents);
            }
        }

        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if ( args.HasStateChanged )
            {
                lock ( FileLock )
                {
                    // reflect changes in the persistent store
                    File.WriteAllBytes(CacheFilePath(AppDataPath), System.Security.Cryptography.ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }
            }
        }

        internal static void EnableSerialization(string localAppData, ITokenCache tokenCache)
        {
            AppDataPath = localAppData;

            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

    }
}
