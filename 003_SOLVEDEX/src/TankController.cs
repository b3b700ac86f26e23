/*
 * Holds tuning values for movement, rotation and trail scrolling, plus animator, trail and weapon
 * references. Update is empty, so this component moves nothing by itself, and InControl starts
 * false.
 */
using UnityEngine;
using System.Collections.Generic;
using PigeonCoopToolkit.Effects.Trails;

public class TankController : MonoBehaviour
{
    public float TrailMaterialOffsetSpeed;
    public float MoveSpeed;
    public float MoveFriction;
    public float MoveAcceleration;
    
    public float RotateSpeed;
    public float RotateFriction;
    public float RotateAcceleration;

    public Material TrailMaterial;

    public Animator Animator;
    public List<Trail> TankTrackTrails;

    public TankWeaponController WeaponController;

    private float _moveSpeed;
    private float _rotateSpeed;

    public bool InControl = false;

    // Update is called once per frame
    void Update ()
    {
    
    }
}
