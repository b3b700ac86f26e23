/*
 * Holds a list of trail components set in the inspector; its Start and Update do nothing.
 */
using UnityEngine;
using PigeonCoopToolkit.Effects.Trails;
using System.Collections.Generic;

public class MouseFollower : MonoBehaviour
{
    public List<TrailRenderer_Base> Trails;

    void Start()
    {
    }

    void Update()
    {
        
    }
}
