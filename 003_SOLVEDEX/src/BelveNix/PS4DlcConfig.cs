/*
 * Empty ScriptableObject asset type for PS4 DLC settings, creatable from the ScriptableObjects
 * menu.
 */
using UnityEngine;

namespace BelveNix
{
	[CreateAssetMenu(fileName = "PS4DlcConfig", menuName = "ScriptableObjects/PS4DlcConfig")]
    public class PS4DlcConfig : ScriptableObject
    {
    }
}
