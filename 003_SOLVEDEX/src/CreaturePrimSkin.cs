using UnityEngine;

/// <summary>
/// How the vertices of one SDF primitive are skinned. kind 0: uniform on the spine (body);
/// 1: rigid on rigidBone; 2: along a bone chain from axisA to axisB, bones[i] at parameter ts[i];
/// 3: a limb, the same with its three joints.
/// </summary>
internal class CreaturePrimSkin
{
    public int kind;
    public Vector3 axisA;
    public Vector3 axisB;
    public float[] ts;
    public int[] bones;
    public int rigidBone;
}
