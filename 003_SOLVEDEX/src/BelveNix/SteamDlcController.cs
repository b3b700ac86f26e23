using System;
using System.IO;
using UnityEngine;

namespace BelveNix
{
	/// <summary>
	/// DLCs bought on Steam, named in the SteamDlcConfig with their app IDs. No Steam client is
	/// present in this build, so no DLC is owned or installed and the store cannot be opened.
	/// </summary>
	public class SteamDlcController : IDlcPlatformManager
    {
        public event Action OnInstalledDlcsUpdated = delegate { };

        readonly SteamDlcConfig _config;

        public SteamDlcController(SteamDlcConfig config)
        {
            _config = config;
        }

        public void Initialize()
        {
            UnityEngine.Debug.Log("SteamDlcController: no Steam client, no DLC installed");
        }

        public string[] GetInstalledDlcNames()
        {
            return new string[0];
        }

        public bool IsInstalled(string dlcName)
        {
            return false;
        }

        public void OpenInStore(string dlcName)
        {
            string appID = AppIdOf(dlcName);
            UnityEngine.Debug.Log($"SteamDlcController: cannot open DLC {dlcName} (app {appID}) in the Steam store, no Steam client");
        }

        public void Mount(string dlcName)
        {
            // nothing needed: Steam installs DLC content beside the game
        }

        public void Unmount(string dlcName)
        {
            // nothing needed
        }

        public string GetPath(string dlcName, string fileName)
        {
            return Application.streamingAssetsPath + "/" + dlcName + "/" + fileName;
        }

        public AssetBundle GetAssetBundle(string dlcName, string assetBundleName)
        {
            string filePath = GetPath(dlcName, assetBundleName);
            return IsInstalled(dlcName) && File.Exists(filePath) ? AssetBundle.LoadFromFile(filePath) : null;
        }

        public AssetBundleCreateRequest GetAssetBundleRequestAsync(string dlcName, string assetBundleName)
        {
            string filePath = GetPath(dlcName, assetBundleName);
            return IsInstalled(dlcName) && File.Exists(filePath) ? AssetBundle.LoadFromFileAsync(filePath) : null;
        }

        string AppIdOf(string dlcName)
        {
            if (_config == null || _config.dlcs == null) return null;
            foreach (var dlc in _config.dlcs)
            {
                if (dlc != null && dlc.Name == dlcName) return dlc.appID;
            }
            return null;
        }
    }
}
