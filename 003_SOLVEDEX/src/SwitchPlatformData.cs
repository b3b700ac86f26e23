/*
 * Empty subclass of PlatformData that adds nothing to its base.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SwitchPlatformData : PlatformData
{
}
