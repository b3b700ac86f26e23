/*
 * Unity singleton that fronts the DLC layer. Awake keeps the first instance across scene loads,
 * builds a SteamDlcController from the serialized Steam config, initialises it and subscribes to
 * its update event. Every query and asset call is forwarded to that IDlcPlatformManager: installed
 * names, install checks, store page, mounting, paths and asset bundles. A controller notification
 * only sets a flag, and the next Update raises this component's own OnInstalledDlcsUpdated, so
 * listeners run from the frame loop. IsInstalled also writes a status line to the info label and
 * can log the installed list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BelveNix
{
	public class DlcPlatformManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; any later instance destroys its GameObject.
        /// </summary>
        public static DlcPlatformManager Instance { get ; private set; }
        /// <summary>
        /// Assigned in Awake; every forwarding method below calls through it.
        /// </summary>
        public IDlcPlatformManager DLCManager;

        public event Action OnInstalledDlcsUpdated;

        /// <summary>
        /// Set by the controller callback and cleared by Update, so several notifications between
        /// two frames produce a single invocation of OnInstalledDlcsUpdated.
        /// </summary>
        bool _onInstalledDlcsUpdatedPending;

        [SerializeField] UWPDlcConfig _uwpDlcConfig;
        [SerializeField] PS4DlcConfig _ps4DlcConfig;
        [SerializeField] SteamDlcConfig _steamDlcConfig;
        [SerializeField] SwitchDlcConfig _switchDlcConfig;
        [SerializeField] bool showDLCInstalledOverlay = true;
        [SerializeField] GameObject dlcInstalledOverlay;
        [SerializeField] TMPro.TextMeshProUGUI infoLabel;

        void Awake()
        {
            UnityEngine.Debug.Log($"DLC Manager Awake()");
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(this);
            }
            else
            {
                Destroy(gameObject);
            }

            UnityEngine.Debug.Log("Platform: Stand Alone OSX");

            DLCManager = new SteamDlcController(_steamDlcConfig);

            DLCManager.Initialize();
            // Removed again in OnDestroy.
            DLCManager.OnInstalledDlcsUpdated += DLCManager_OnInstalledDlcsUpdated;
        }

        void Start()
        {
            // The overlay's visibility simply follows the serialized showDLCInstalledOverlay flag.
            dlcInstalledOverlay.SetActive(showDLCInstalledOverlay);

        }

        void OnDestroy()
        {
            DLCManager.OnInstalledDlcsUpdated -= DLCManager_OnInstalledDlcsUpdated;

        }

        void Update()
        {
            if (_onInstalledDlcsUpdatedPending)
            {
                // The flag is cleared before invoking, so a notification that arrives while the
                // handlers run is kept for the next frame.
                _onInstalledDlcsUpdatedPending = false;

                OnInstalledDlcsUpdated?.Invoke();
            }
        }

        public string[] GetInstalledDlcs() => DLCManager.GetInstalledDlcNames();

        /// <summary>
        /// When the controller reports the DLC, infoLabel reads "DLC &lt;name&gt; installed".
        /// Otherwise, if debugLog is true, it logs the names that GetInstalledDlcs returns. The
        /// returned value comes from a second IsInstalled call on the controller.
        /// </summary>
        public bool IsInstalled(string dlcName, bool debugLog)
        {
            if (DLCManager.IsInstalled(dlcName))
            {
                infoLabel.text = "DLC " + dlcName + " installed";
            }
            else
            {
                if (debugLog)
                {
                    UnityEngine.Debug.Log($"DLC not installed");

                    var installedDlcs = GetInstalledDlcs();
                    // The heading is logged only for a non-empty list; the loop then prints one
                    // line per name.
                    if (installedDlcs.Length > 0)
                    {
                        UnityEngine.Debug.Log("List of installed DLCs: ");
                    }
                    foreach (var installedDlc in installedDlcs)
                    {
                        UnityEngine.Debug.Log($"Installed DLC: {installedDlc} ");
                    }
                }
            }

            return DLCManager.IsInstalled(dlcName);
        }

        /// <summary>
        /// These are pure pass-throughs, so their results, including any null, come from the
        /// IDlcPlatformManager implementation.
        /// </summary>
        public void OpenInStore(string dlcName) => DLCManager.OpenInStore(dlcName);

        public void Mount(string dlcName) => DLCManager.Mount(dlcName);

        public string GetPath(string dlcName, string assetBundleName) => DLCManager.GetPath(dlcName, assetBundleName);

        public AssetBundle GetAssetBundle(string dlcName, string assetBundleName) => DLCManager.GetAssetBundle(dlcName, assetBundleName);

        public AssetBundleCreateRequest GetAssetBundleRequestAsync(string dlcName, string assetBundleName) => DLCManager.GetAssetBundleRequestAsync(dlcName, assetBundleName);

        public void Unmount(string dlcName) => DLCManager.Unmount(dlcName);

        /// <summary>
        /// Only records that an update happened; Update raises the public event.
        /// </summary>
        void DLCManager_OnInstalledDlcsUpdated()
        {
            _onInstalledDlcsUpdatedPending = true;
        }
    }
}
