/*
 * Defines serializable payload classes for token metadata, redeem requests and login responses,
 * plus a component that manages an on-disk cache under persistentDataPath/Cache. Awake fills the
 * static folder paths. Until it runs they are null, so GetSafeCachePath and DeleteCacheFolder
 * depend on this component having woken first. Quitting the application deletes the whole cache
 * folder.
 */
using System;
using System.IO;
using UnityEngine;

namespace App
{
    [Serializable]
    public class MetadataWrapper
    {
        public string token;
        public string use_jwt;
        public string action;
        public string remember;
    }

    [Serializable]
    public class RedeemRequest
    {
        public string token;
    }

    [Serializable]
    public class LoginTokenResponse
    {
        public string customToken;
        public string uid;
    }

    [Serializable]
    public class LoginErrorResponse
    {
        public string error;
    }

    public class CacheManager : AppComponent
    {
        #region Enums

        public enum CacheType
        {
            All,
            ProjectVisualization
        }

        #endregion

        #region Variables

        public static string CacheFolderPath;
        public static string CacheFolderPath_ProjectVisualization;

        #endregion

        #region Unity Callback

        private void Awake()
        {
            // Runs the base component's Awake setup before the cache paths are assigned.
            base.Awake();

            CacheFolderPath = Path.Combine(Application.persistentDataPath, "Cache");
            // Nested inside the main cache folder, so deleting CacheType.All removes it as well.
            CacheFolderPath_ProjectVisualization = Path.Combine(CacheFolderPath, "ProductVisualization");
        }

        public void OnApplicationQuit()
        {
            DeleteCacheFolder(CacheType.All);
        }

        #endregion

        #region Core

        public static void DeleteCacheFolder(CacheType cacheType)
        {
            switch (cacheType)
            {
                case CacheType.All:
                    DeleteDirectory(CacheFolderPath);
                    break;
                case CacheType.ProjectVisualization:
                    DeleteDirectory(CacheFolderPath_ProjectVisualization);
                    break;
            }
        }

        /// <summary>
        /// Only the display name's extension is kept: for "Plan.v2.pdf" and id "42" the file is
        /// Cache/companyId/category/42/42.pdf, and the whole combined path then goes through
        /// RemoveWhitespaces.
        /// </summary>
        public static string GetSafeCachePath(string companyId, string category, string id, string displayFileName)
        {
            string fileExtension = Path.GetExtension(displayFileName);
            string safePath = Path.Combine(CacheFolderPath, companyId, category, id, id + fileExtension);
            return safePath.RemoveWhitespaces();
        }

        #endregion
        #region Private Methods

        private static void DeleteDirectory(string path)
        {
            // An absent folder is skipped, so deleting a cache that was never created does
            // nothing; otherwise the recursive flag removes all its contents.
            if (!Directory.Exists(path))
                return;

            Directory.Delete(path, true);
        }

        #endregion
    }
}
