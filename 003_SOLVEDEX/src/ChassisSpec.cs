using System;
using UnityEngine;

/// <summary>
/// Authored, serialisable description of one chassis.
/// </summary>
[Serializable]
public class ChassisSpec
{
    /// <summary>
    /// Serialisable chassis description: the skeleton, the named key bones, the controller ids and
    /// the body bounds. Key bones are referenced by name.
    /// </summary>
    public string chassisName;
    public int    chassisId;
    public string sourcePrefabPath;

    // ---- Canonical skeleton ----
    public ChassisBone[] bones;
    public string[]      spineChain;
    public string        hipsBone;
    public string        neckBone;
    public string        headBone;
    public string        faceplateBone;
    public string        hatBone;
    /// <summary>
    /// Two-element arrays with left first and right second, so callers index them by position.
    /// </summary>
    public string[]      handBones;            // [left, right]
    public string[]      footBones;            // [left, right]
    public string[]      boomerangBones;
    public string[]      tailAnchorBones;

    // ---- Controller identity ----
    public string gameplayControllerGuid;
    public string uiControllerGuid;

    // ---- Per-rig calibration ----
    public float[] bodyBoundsCenter;
    public float[] bodyBoundsSize;
}

[Serializable]
public class ChassisBone
{
    public string name;
    public string path;                       // hierarchy path below root
    /// <summary>
    /// Index into the bones array.
    /// </summary>
    public int    parentIndex;
    public float[] localPos;                  // [x,y,z]
    /// <summary>
    /// Quaternion components in Unity's x,y,z,w order.
    /// </summary>
    public float[] localRot;                  // [x,y,z,w]
    public float  radius;
}
