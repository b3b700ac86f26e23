/*
 * Holds the apparel anchor transforms and fit radii for one rig, and keeps a saved local pose of a
 * set of transforms that can be written back later. Awake hands this component to CosmeticAttach
 * to record that pose, and PoserLaPoseSauvee restores it. OriginalCosmeticScale compares a rig's
 * face or hat fit radius against fixed donor radii.
 */
using System;
using UnityEngine;

/// <summary>
/// Named bind targets for apparel.
/// </summary>
public class CosmeticAnchors : MonoBehaviour
{
    /// <summary>
    /// The donor radii are the denominators in OriginalCosmeticScale.
    /// </summary>
    public const float DonorFaceFitRadius = 0.22717f;
    public const float DonorHatFitRadius = 0.60135f;
    public Transform hatTop;
    public float hatFitRadius;
    public Vector3 hatSkullRadii;
    public bool headMeasuredFromContract;
    public float headTopFraction;
    public float headHalfWidthFraction;
    public bool headTopIsApparelBase;
    public bool headDepthMeasuredFromContract;
    public float headZCenterFraction;
    public int hatSeatVersion;
    public const int RimSeatVersion = 1;
    public float faceBandTopFraction;
    public float faceTopBelowHatApex;
    public float hatHeadwearLift;
    public float hatCarrierDepthFraction;
    public Vector3 hatCarrierDepthAxis;
    public bool hatSeatOnBodyMesh;
    public bool hatSeatIgnoresThinParts;
    public float hatThinSummitDrop;
    public Transform faceFront;
    public float faceFitRadius;
    public bool faceRadiusFromMeasuredWidth;

    public const float FaceFitRadiusFromHalfWidth = 0.45f;
    public Transform neckBase;
    public float neckFitRadius;
    public Transform backCenter;
    public float backFitRadius;
    public Transform tailTip;
    public float tailFitRadius;
    public Transform handLeft;
    public Transform handRight;
    public Transform feetLeft;
    public float feetLeftFitRadius;
    public Transform feetRight;
    public float feetRightFitRadius;
    public Transform groundBase;
    public float groundFitRadius;
    /// <summary>
    /// Returns actual over donor radius; for example, a hatFitRadius of 0.3 gives 0.3 / 0.60135 ≈
    /// 0.499. Null anchors, or either radius at or below 0.001, give 1. The negated comparison also
    /// sends NaN to 1.
    /// </summary>
    public static float OriginalCosmeticScale(CosmeticAnchors anchors, bool faceplate)
    {
        if (anchors == null)
            return 1f;
        float actual = faceplate ? anchors.faceFitRadius : anchors.hatFitRadius;
        float donor = faceplate ? DonorFaceFitRadius : DonorHatFitRadius;
        if (!(actual > 0.001f) || !(donor > 0.001f))
            return 1f;
        return actual / donor;
    }

    /// <summary>
    /// These four arrays are read together by one index, so PoserLaPoseSauvee needs the other three
    /// to be at least as long as poseSauveeOs.
    /// </summary>
    [NonSerialized] internal Transform[] poseSauveeOs;
    [NonSerialized] internal Vector3[] poseSauveePositions;
    [NonSerialized] internal Quaternion[] poseSauveeRotations;
    [NonSerialized] internal Vector3[] poseSauveeEchelles;

    [NonSerialized] internal float facteurDeCoiffeDEssai;

    /// <summary>
    /// The pose is recorded as soon as the component loads.
    /// </summary>
    void Awake()
    {
        ReleverLaPoseSauvee();
    }

    public void ReleverLaPoseSauvee()
    {
        CosmeticAttach.ReleverLaPoseSauvee(this);
    }

    public bool PoserLaPoseSauvee()
    {
        if (poseSauveeOs == null)
            return false;
        // Null entries are skipped, which in Unity includes destroyed transforms. The method
        // returns false only when no pose was recorded.
        for (int i = 0; i < poseSauveeOs.Length; i++)
        {
            if (poseSauveeOs[i] == null)
                continue;
            poseSauveeOs[i].localPosition = poseSauveePositions[i];
            poseSauveeOs[i].localRotation = poseSauveeRotations[i];
            poseSauveeOs[i].localScale = poseSauveeEchelles[i];
        }
        return true;
    }
}
