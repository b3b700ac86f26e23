/*
 * ScriptableObject asset, creatable from the editor menu, holding a serialized list of DLC
 * entries, each pairing a Name with an appID string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelveNix
{
	[CreateAssetMenu(fileName = "SteamDlcConfig", menuName = "ScriptableObjects/SteamDlcConfig")]
    public class SteamDlcConfig : ScriptableObject
    {
        [Serializable]
        public class DlcInfo
        {
            public string Name, appID;
        }
        public List<DlcInfo> dlcs;
    }
}
