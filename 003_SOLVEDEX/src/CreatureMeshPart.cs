using System.Collections.Generic;
using UnityEngine;

/// <summary>Morceau de mesh skinné : vertices, normales, couleurs, triangles et poids d'os.</summary>
public class CreatureMeshPart
{
    /// <summary>Nom du sous-mesh.</summary>
    public string name;
    /// <summary>
    /// Filled in step per vertex, so one index addresses vertices, normals, colors and boneWeights;
    /// triangles index into vertices.
    /// </summary>
    public List<Vector3> vertices = new List<Vector3>();
    public List<Vector3> normals = new List<Vector3>();
    public List<Color32> colors = new List<Color32>();
    public List<int> triangles = new List<int>();
    public List<BoneWeight> boneWeights = new List<BoneWeight>();
}
