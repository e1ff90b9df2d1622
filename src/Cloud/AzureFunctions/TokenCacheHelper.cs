/*
 * Persists the identity library's token cache in one file under local application data, encrypted
 * with Windows DPAPI for the current user. Bind hooks both callbacks into a cache. Before each
 * access the file is read, decrypted and loaded; after an access that changed the cache, the cache
 * is serialized, encrypted and written back. On other systems nothing is bound, so tokens live
 * only in memory.
 */
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace BrivaVo.ConnectHub.Core.Cloud.AzureFunctions
{
    internal class TokenCacheHelper
    {
        public static readonly string CacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"Fabrikam Connect\.msalcache.bin");

        /// <summary>
        /// Serializes file reads and writes within the process, across every client bound to this
        /// file.
        /// </summary>
        private static readonly object FileLock = new object();

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                byte[]? data = null;
                try
                {
                    // A missing file, a read error or data that cannot be decrypted for this user
                    // all leave data null.
                    data = File.Exists(CacheFilePath)
                            ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath),
                                                        null,
                                                        DataProtectionScope.CurrentUser)
                            : null;
                }
                catch
                {
                }
                finally
                {
                    // Sits in finally, so the cache is loaded on every access, with null when
                    // nothing could be read.
                    args.TokenCache.DeserializeMsalV3(data);
                }
            }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                // The file is written only after a change, so plain reads never touch it.
                lock (FileLock)
                {
                    // reflect changes in the persistent store
                    File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(),
                                                              null,
                                                              DataProtectionScope.CurrentUser));
                }
            }
        }

        internal static void Bind(ITokenCache tokenCache)
        {
            // DPAPI exists only on Windows, so on other systems no callbacks are set.
            if (OperatingSystem.IsWindows())
            {
                tokenCache.SetBeforeAccess(BeforeAccessNotification);
                tokenCache.SetAfterAccess(AfterAccessNotification);
            }
        }
    }
}
