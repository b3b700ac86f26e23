using CaldeVik.Common.Helpers;
using UnityEngine;
using UnityEngine.UI;

public class UINavigationRefresher : MonoBehaviour
{
    private void Start()
    {
        RefreshNavigation();
    }

    /// <summary>
    /// Runs in Start because the children need their own Start first; calling it earlier sometimes
    /// crashed.
    /// </summary>
    public void RefreshNavigation()
    {
        // this is not super ideal, but it's a quick fix - iterating the navigation causes a crash, but only after this and its children have all had their Start() call
        // and only sometimes
        NavigationHelper.SetupVerticalNavigation(gameObject.GetComponentsInChildren<Selectable>(), false);
    }
}
