using UnityEngine;

public static class VectorExt
{
    /// <summary>
    /// Converts degree angle into a Vector2 unit.
    /// </summary>
    /// <param name="input">angle in degrees</param>
    public static Vector2 VectorFromAngle(float input)
    {
        input *= Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(input), Mathf.Sin(input));
    }

    /// <summary>
    /// Returns the angle of a vector in degrees, measured from the y-axis.
    /// </summary>
    public static float AngleFromVector(this Vector2 input)
    {
        // Clockwise from +y: (1, 0) gives 90 and (−1, 0) gives −90. This is not the inverse of
        // VectorFromAngle, which turns 90 into (0, 1); that vector reads back here as 0.
        return Mathf.Atan2(input.x, input.y) * Mathf.Rad2Deg;
    }

    public static Quaternion RotationZFromVectorDirection(Vector2 direction)
    {
        // The −90 turns local up onto direction. For (1, 0) it gives −90° about z, which maps (0,
        // 1) to (1, 0).
        return Quaternion.AngleAxis(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90, Vector3.forward);
    }

    /// <summary>
    /// Returns the Vector3 after rotation.
    /// </summary>
    public static Vector3 RotatePointAroundPivot(this Vector3 point, Vector3 pivot, Vector3 angles)
    {
        Vector3 dir = point - pivot;
        // Euler angles are in degrees and applied about the pivot.
        dir = Quaternion.Euler(angles) * dir;
        point = dir + pivot;
        return point;
    }

    /// <summary>
    /// Swaps the values of the y- and z-components
    /// </summary>
    public static Vector3 FlipYAndZ(Vector3 input)
    {
        return new Vector3(input.x, input.z, input.y);
    }

    /// <summary>
    /// Acceleration vs. Impulse
    /// </summary>
    public static Vector2 AddForce(this Vector2 amount, ForceMode2D forceMode = ForceMode2D.Force, float mass = 1)
    {
        // Returns a velocity change and applies nothing. Impulse gives amount / mass; Force gives
        // one physics step, e.g. 10 / 2 × 0.02 = 0.1.
        if (forceMode == ForceMode2D.Impulse)
        {
            return amount * (1 / mass);
        }
        return amount * (1 / mass) * Time.fixedDeltaTime;
    }

    /// <summary>
    /// Returns the closest point between two points on the closest line on the edge of a box collider.
    /// Assumes that the box collider has all 90-degree angles.
    /// </summary>
    public static Vector2 ClosestPointOnBoxColliderEdge(Vector2 position, BoxCollider2D boxCollider)
    {
        // Define the bounds for point clamping
        Bounds bounds = new Bounds
        {
            size = new Vector2(boxCollider.size.x * boxCollider.transform.localScale.x, boxCollider.size.y * boxCollider.transform.localScale.y),
            center = (Vector2)boxCollider.transform.position
        };

        // The size uses only the transform's local scale, and the centre is the transform
        // position. The point is rotated into the box's unrotated frame so the axis-aligned bounds
        // apply, and the result is rotated back afterwards.
        Vector2 pointToTest = RotatePointAroundPivot(position, bounds.center, new Vector3(0, 0, -boxCollider.transform.eulerAngles.z));
        Vector2 result = Vector2.zero;
        // Inside the box, snap to the nearest edge; ties keep the earlier of left, right, top,
        // bottom. Example: a box at the origin of size 4×2 and point (1.5, 0.2) give distances
        // 3.5, 0.5, 0.8 and 1.2, so the result is (2, 0.2).
        if (bounds.Contains(pointToTest))
        {
            float min_dist = Mathf.Abs(pointToTest.x - bounds.min.x);
            result = new Vector2(bounds.min.x, pointToTest.y);
            if (Mathf.Abs(bounds.max.x - pointToTest.x) < min_dist)
            {
                min_dist = Mathf.Abs(bounds.max.x - pointToTest.x);
                result = new Vector2(bounds.max.x, pointToTest.y);
            }
            if (Mathf.Abs(bounds.max.y - pointToTest.y) < min_dist)
            {
                min_dist = Mathf.Abs(bounds.max.y - pointToTest.y);
                result = new Vector2(pointToTest.x, bounds.max.y);
            }
            if (Mathf.Abs(bounds.min.y - pointToTest.y) < min_dist)
            {
                min_dist = Mathf.Abs(bounds.min.y - pointToTest.y);
                result = new Vector2(pointToTest.x, bounds.min.y);
            }
        }
        else
        {
            // Outside the box, the clamped point already lies on the edge.
            result = bounds.ClosestPoint(pointToTest);
        }

        result = RotatePointAroundPivot(result, bounds.center, new Vector3(0, 0, boxCollider.transform.eulerAngles.z));
        return result;
    }

    /// <summary>
    /// Returns a point on a circle of a given radius with a given direction
    /// </summary>
    /// <param name="angle">Direction in degrees</param>
    public static Vector2 GetPointOnCircle(float angle, float radius)
    {
        angle *= Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
    }
}
