/*
 * Draws a short line-renderer beam between two points that thins from width 2 toward 0.25 over 0.2
 * seconds of unscaled time, so it still finishes when the time scale is zero, and then recycles
 * its object.
 */
using System.Collections;
using UnityEngine;

public class VFXBeam : MonoBehaviour
{
    private float duration = 0.20f;
    private LineRenderer lr;

    private void Awake()
    {
        lr = this.gameObject.GetComponent<LineRenderer>();
    }

    public IEnumerator ShootBeam(Vector3 startPos, Vector3 endPos, Color color)
    {
        float beamSize = 2;
        lr.positionCount = 2;
        lr.startWidth = beamSize;
        lr.endWidth = beamSize;
        lr.SetPosition(0, startPos);
        lr.SetPosition(1, endPos);
        // Lowers alpha by one, so an opaque colour fades from transparent at the start to opaque
        // at the end.
        lr.startColor = color - new Color(0, 0, 0, 1);
        lr.endColor = color;

        float timer = 0;
        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime;
            beamSize = Mathf.Lerp(2f, 0.25f, Easing.EaseOut(timer / duration));
            lr.startWidth = beamSize;
            lr.endWidth = beamSize;
            yield return null;
        }
        this.gameObject.Recycle();
    }
}
