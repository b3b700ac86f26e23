using System;
using UnityEngine;

namespace BelveNix
{
	public interface IDlcPlatformManager
    {
        /// <summary>
        /// Raised when the set of installed DLCs changes, possibly off the main thread.
        /// </summary>
        event Action OnInstalledDlcsUpdated;

        void Initialize();

        string[] GetInstalledDlcNames();

        bool IsInstalled(string dlcName);

        void OpenInStore(string dlcName);

        void Mount(string dlcName);

        void Unmount(string dlcName);

        string GetPath(string dlcName, string fileName);

        AssetBundle GetAssetBundle(string dlcName, string assetBundleName);

        AssetBundleCreateRequest GetAssetBundleRequestAsync(string dlcName, string assetBundleName);
    }
}
