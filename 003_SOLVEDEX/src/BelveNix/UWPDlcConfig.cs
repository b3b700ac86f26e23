using UnityEngine;

namespace BelveNix
{
	[CreateAssetMenu(fileName = "UWPDlcConfig", menuName = "ScriptableObjects/UWPDlcConfig")]
    public class UWPDlcConfig : ScriptableObject
    {
    }
}
