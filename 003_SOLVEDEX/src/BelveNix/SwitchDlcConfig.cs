using UnityEngine;

namespace BelveNix
{
	[CreateAssetMenu(fileName = "SwitchDlcConfig", menuName = "ScriptableObjects/SwitchDlcConfig")]
    public class SwitchDlcConfig : ScriptableObject
    {
    }
}
