/*
 * A plain value pair of an angle and a 3D point.
 */
using UnityEngine;
using Newtonsoft.Json;

public struct vertex
{
    public float angle { get; set; }
    public Vector3 point { get; set; }
}
