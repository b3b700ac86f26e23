/*
 * Holds two static nullable ints that start as null; the class adds no behaviour.
 */
using UnityEngine;
using Pathfinding;

public class SwitchManager : MonoBehaviour
{
    public static int? plantUpdateFrame;
    public static int? plantCellUpdateFrame;
}
