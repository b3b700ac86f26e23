/*
 * Holds a circle wipe at progress 0.95 every frame, centred on a visible world target or on a
 * fixed screen point.
 */
using UnityEngine;

public class UICircleWipeTester : MonoBehaviour
{
    private UICircleWipe                wipe;

    public Transform                    target;

    public Vector2                      targetPos;

    private void Start()
    {
        wipe = GetComponent<UICircleWipe>();
    }

    private void Update()
    {
        if (target != null)
        {
            if (target.gameObject.activeSelf)
            {
                Vector2 pos = Camera3D.Instance.gameCamera.WorldToScreenPoint(target.position + wipe.wipeFocusOffset);
                wipe.SetFocusPosition(pos);
                wipe.SetProgress(0.95f);
            }
        }
        else
        {
            // targetPos is given in screen pixels; SetFocusPosition re-centres it on the game
            // camera.
            wipe.SetFocusPosition(targetPos);
            wipe.SetProgress(0.95f);
        }
    }
}
