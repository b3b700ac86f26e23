/*
 * IDlcPlatformManager implementation backed by the folder StreamingAssets/DummyDlcs. Each
 * subdirectory counts as one installed DLC named after the folder, and its files are that DLC's
 * assets. Paths are built by concatenating streamingAssetsPath, the DLC name and the file name,
 * and asset bundles are loaded straight from those files. Initialize, Mount and Unmount do
 * nothing, and OpenInStore only logs.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BelveNix
{
	public class DummyDlcController : IDlcPlatformManager
    {
        /// <summary>
        /// Starts with an empty delegate, so invoking it never needs a null check.
        /// </summary>
        public event Action OnInstalledDlcsUpdated = delegate { };

        public void Initialize()
        {
        }

        /// <summary>
        /// Directory.GetDirectories throws when the DummyDlcs folder is absent; a folder
        /// ".../DummyDlcs/Extra" yields the name "Extra".
        /// </summary>
        public string[] GetInstalledDlcNames()
        {
            // returns list of directory names in Application.streamingAssetsPath + "/DummyDlcs"
            return Directory.GetDirectories(Application.streamingAssetsPath + "/DummyDlcs").Select(d => Path.GetFileName(d)).ToArray();
        }

        /// <summary>
        /// Directory.Exists returns false rather than throwing for a missing folder.
        /// </summary>
        public bool IsInstalled(string dlcName)
        {
            return
                Directory.Exists(Application.streamingAssetsPath + "/DummyDlcs/" + dlcName);
        }

        public void OpenInStore(string dlcName)
        {
            Debug.Log("It's DummyDLCManager. DLC cannot be opened in store");
        }

        public void Mount(string dlcName)
        {
            // nothing needed
        }

        public string GetPath(string dlcName, string fileName)
        {
            return Application.streamingAssetsPath + "/DummyDlcs/" + dlcName + "/" + fileName;
        }

        /// <summary>
        /// Returns null instead of throwing when the bundle file is missing; the async variant
        /// below does the same.
        /// </summary>
        public AssetBundle GetAssetBundle(string dlcName, string assetBundleName)
        {
            string filePath = Application.streamingAssetsPath + "/DummyDlcs/" + dlcName + "/" + assetBundleName;
            return File.Exists(filePath) ? AssetBundle.LoadFromFile(filePath) : null;
        } 

        public AssetBundleCreateRequest GetAssetBundleRequestAsync(string dlcName, string assetBundleName)
        {
            string filePath = Application.streamingAssetsPath + "/DummyDlcs/" + dlcName + "/" + assetBundleName;
            return File.Exists(filePath) ? AssetBundle.LoadFromFileAsync(filePath) : null;
        }

        public void Unmount(string dlcName)
        {
            // nothing needed
        }
    }
}
