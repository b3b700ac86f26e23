/*
 * Moves a platform through a ring of waypoints, where each entry's x and y give a local position
 * and its z a rotation in degrees. StartMoving begins the cycle and its looping sound. On the host
 * or offline, FixedUpdate advances movePercent along the chosen easing curve and calls
 * ToggleTargetPosition at the end of each leg, so the floor keeps going. Each step records linear
 * and angular velocity for VelocityAtWorldPoint. graphTransformation maps graph points from the
 * starting pose to the current one and is rebuilt only when the transform has changed.
 */
using System;
using Pathfinding;
using Pathfinding.Util;
using UnityEngine;
using static UnityEngine.Mathf;

public class MovingFloor : MonoBehaviour
{
    /// <summary>
    /// Built as localToWorldMatrix times the worldToLocalMatrix captured in Start, so a point given
    /// relative to the starting pose is carried to where the floor is now.
    /// </summary>
    public GraphTransform graphTransformation { get; private set; }

    public int posIndex;
    public Vector3[] positionRotations;

    public float moveDurMin = 0.5f;
    public float moveDurMax = 0.5f;
    public bool useRotations;
    public bool counterClockwise;
    public MovementType movementType;
    protected Vector2 startPos;
    protected Vector2 targetPos;
    protected float zPos;
    protected float startRot;
    protected float targetRot;

    protected Vector2 lastPos;
    public Vector2 velocity;
    [System.NonSerialized] public float angularVelocityDegrees;
    protected float lastRot;

    protected static float updateError = 0.25f;
    protected static float scanRate = 0.05f;

    protected Transform tr;
    public Collider2D collider;
    public Collider2D[] childColliders;
    protected float btl;
    protected Bounds btm;
    protected Bounds prevBounds;
    protected Bounds merged;

    protected Quaternion newRotation;
    protected Quaternion prevRotation;

    protected Vector3 minDiff;
    protected Vector3 maxDiff;

    public enum MovementType
    {
        linear,
        circular,
        eased,
        supercircular,
        easedsoft
    }

    public float movePercent;
    protected float moveDur;
    protected float newMoveDur;
    public bool isMoving;

    public string movingSoundEventName = string.Empty;
    [Header("Audio")]
    private FMOD.Studio.EventInstance movingSound;

    private Matrix4x4 originalMatrix;
    public GraphMask graphMask;
    private Vector3 originalPosition;
    private Quaternion originalRotation;

    public float cellGridWidth;
    public float cellGridHeight;
    public CellManager.Cell[][] cellGrid;

    protected virtual void Start()
    {
        tr = transform;
        collider = GetComponent<Collider2D>();
        zPos = tr.localPosition.z;
        isMoving = false;
        lastPos = (Vector2)tr.position;
        lastRot = tr.eulerAngles.z;
        angularVelocityDegrees = 0;
        moveDur = moveDurMin;

        btl = UnityEngine.Random.Range(-scanRate * 0.75f, 0);
        originalMatrix = transform.worldToLocalMatrix;
        originalPosition = transform.position;
        originalRotation = transform.rotation;
        // Forcing hasChanged makes the first UpdateGraphPosition build graphTransformation even
        // before any movement, so the point conversions have a value.
        transform.hasChanged = true;
        UpdateGraphPosition();

        // Rows and columns come from rounding size over cell size, e.g. a width of 4 with a cell
        // size of 0.5 gives 8 columns; every cell is created up front.
        int gridRows = Mathf.RoundToInt(cellGridHeight / CellManager.cellSize);
        int gridCols = Mathf.RoundToInt(cellGridWidth / CellManager.cellSize);
        cellGrid = new CellManager.Cell[gridRows][];

        for (int r = 0; r < cellGrid.Length; ++r)
        {
            cellGrid[r] = new CellManager.Cell[gridCols];

            for (int c = 0; c < cellGrid[r].Length; ++c)
            {
                cellGrid[r][c] = new CellManager.Cell();
            }
        }
    }

    public virtual void StartMoving()
    {
        ToggleTargetPosition();
        // Starts only when an event name is set and no instance is valid, so repeated calls do not
        // stack looping voices.
        if (movingSoundEventName != string.Empty && !movingSound.isValid())
        {
            movingSound = Singleton<AudioManager>.Instance.PlayLooping(movingSoundEventName, tr);
            Singleton<AudioManager>.Instance.SetEventInstanceParameter(movingSound, "velocity", 0.3f);
        }
    }

    protected virtual void Update()
    {
        if (isMoving)
        {
            // Kept current every frame only while bots, enemies or decoys exist; otherwise the
            // point conversions refresh it when called.
            if (Singleton<SettingsManager>.Instance.numBots != 0 || Singleton<LevelManager>.Instance.numEnemies != 0 || Singleton<GameManager>.Instance.decoysInMatch)
                UpdateGraphPosition();
        }
    }

    protected void UpdateGraphPosition()
    {
        if (transform.hasChanged)
        {
            graphTransformation = new GraphTransform(transform.localToWorldMatrix * originalMatrix);
            transform.hasChanged = false;
        }
    }
    public virtual Vector3 GetInverseTransformPoint(Vector3 point)
    {
        UpdateGraphPosition();
        return graphTransformation.InverseTransform(point);
    }
    public virtual Vector3 GetTransformPoint(Vector3 point)
    {
        UpdateGraphPosition();
        return graphTransformation.Transform(point);
    }

    protected virtual void FixedUpdate()
    {
        if (NetMode.PlayableOnline && NetMode.IsClient)
            return;

        if (!isMoving)
            return;

        if (movePercent < 1f)
        {
            // moveDur closes fixedDeltaTime of its gap to the newly rolled duration each step,
            // e.g. 2% at a 0.02 s step, so speed changes gradually.
            moveDur = Mathf.Lerp(moveDur, newMoveDur, Time.fixedDeltaTime);
            movePercent += Time.fixedDeltaTime / moveDur;

            switch (movementType)
            {
                case MovementType.linear:
                    tr.localPosition = Vector2.Lerp(startPos, targetPos, movePercent);
                    break;
                case MovementType.circular:
                    // posIndex already names the target here; on even targets x eases in and y
                    // eases out, on odd ones the reverse, so the path curves instead of running
                    // straight.
                    tr.localPosition = new Vector2(Mathf.Lerp(startPos.x, targetPos.x, posIndex % 2 == 0 ? Easing.EaseIn(movePercent) : Easing.EaseOut(movePercent)), Mathf.Lerp(startPos.y, targetPos.y, posIndex % 2 == 0 ? Easing.EaseOut(movePercent) : Easing.EaseIn(movePercent)));
                    break;
                case MovementType.supercircular:
                    float slow = Easing.SubtleOutIn(movePercent);
                    // Blends, weighted by SubtleOutIn, a lerp from startPos to startPos +
                    // targetPos with a lerp from that sum to targetPos.
                    tr.localPosition = Vector2.Lerp(new Vector2(Mathf.Lerp(startPos.x, startPos.x + targetPos.x, Easing.EaseInOut(movePercent)), Mathf.Lerp(startPos.y, startPos.y + targetPos.y, Easing.EaseInOut(movePercent))), new Vector2(Mathf.Lerp(startPos.x + targetPos.x, targetPos.x, Easing.EaseInOut(movePercent)), Mathf.Lerp(startPos.y + targetPos.y, targetPos.y, Easing.EaseInOut(movePercent))), slow);
                    break;
                case MovementType.eased:
                    // x follows a cubic curve while y uses EaseInOut, so the axes progress at
                    // different rates.
                    tr.localPosition = new Vector2(Mathf.Lerp(startPos.x, targetPos.x, Easing.CubicInOut(movePercent)), Mathf.Lerp(startPos.y, targetPos.y, Easing.EaseInOut(movePercent)));
                    break;
                case MovementType.easedsoft:
                    tr.localPosition = new Vector2(Mathf.Lerp(startPos.x, targetPos.x, Easing.EaseInOut(movePercent)), Mathf.Lerp(startPos.y, targetPos.y, Easing.EaseInOut(movePercent)));
                    break;
            }

            // Rotation follows movePercent linearly whatever the movementType.
            if (useRotations)
                tr.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(startRot, targetRot, movePercent));
        }
        else
        {
            // At the end of a leg the floor snaps onto the target and the next leg starts at once.
            tr.localPosition = targetPos;
            if (useRotations)
                tr.localRotation = Quaternion.Euler(0f, 0f, targetRot);
            ToggleTargetPosition();
        }

        // Assigning a Vector2 above zeroes local z, so the stored depth is added back every step.
        tr.localPosition += new Vector3(0f, 0f, zPos);

        velocity = ((Vector2)tr.position - lastPos) / Time.fixedDeltaTime; lastPos = (Vector2)tr.position;
        float curRot = tr.eulerAngles.z;
        // DeltaAngle takes the shortest signed difference, so 350 to 10 degrees counts as +20, not
        // -340.
        angularVelocityDegrees = Mathf.DeltaAngle(lastRot, curRot) / Time.fixedDeltaTime; lastRot = curRot;
    }

    public Vector2 VelocityAtWorldPoint(Vector3 worldPoint)
    {
        Vector2 dirToPoint = worldPoint - transform.position;
        float curAngVel = angularVelocityDegrees * Deg2Rad;
        // Adds angular speed in radians per second times the offset turned 90 degrees; at 90
        // degrees per second a point 2 units to the right gains about (0, 3.14).
        return velocity + curAngVel * new Vector2(-dirToPoint.y, dirToPoint.x);
    }

    public void ToggleTargetPosition()
    {
        // Rolled once per leg; with both limits at 0.5 it is 0.5.
        newMoveDur = UnityEngine.Random.Range(moveDurMin, moveDurMax);

        startPos = positionRotations[posIndex];
        if (useRotations)
        {
            startRot = positionRotations[posIndex].z;

            // A start of 0 becomes 360 so the lerp runs down from 360 rather than up from 0.
            if (startRot == 0 && counterClockwise)
                startRot = 360f;
        }

        posIndex = (posIndex + 1) % positionRotations.Length;

        targetPos = positionRotations[posIndex];
        if (useRotations)
        {
            targetRot = positionRotations[posIndex].z;
            if (targetRot == 0)
            {

                // When not counterClockwise and the current angle is above 180, a target of 0
                // becomes 360 so the lerp keeps climbing instead of swinging back through 180.
                if (transform.localRotation.eulerAngles.z > 180)
                    if (!counterClockwise)
                        targetRot = 360f;
            }

            // Progress comes from the current angle, not zero; the % applies to startRot alone,
            // before the subtraction.
            movePercent = SafeMovePercent(transform.localRotation.eulerAngles.z - startRot % 360, startRot - targetRot);
        }
        else
        {
            // Distance covered over leg length, e.g. 1 unit along a 4-unit leg gives 0.25; right
            // after a finished leg the floor sits on the new start, giving 0.
            movePercent = SafeMovePercent(((Vector2)tr.localPosition - startPos).magnitude, (startPos - targetPos).magnitude);
        }
        isMoving = true;
    }

    /// <summary>
    /// Live-only floors can finish a ping-pong leg instantly; zero span would divide by zero (NaN) and poisons AttractorZone gravity.
    /// When span is effectively zero, treat the leg as complete so movePercent &gt;= 1 on the next fixed update.
    /// </summary>
    private static float SafeMovePercent(float traveled, float span)
    {
        // The negated comparison also treats a NaN span as zero length.
        if (!(Mathf.Abs(span) > 1e-5f))
            return 1f;
        return traveled / span;
    }

    //not going to use bounds with rotations
    protected static float BoundsVolume(Bounds b)
    {
        return System.Math.Abs(b.size.x * b.size.y * b.size.z);
    }

    /// <summary>Call when SetActive(false). Exiting play mode leaves FMOD voices alive otherwise.</summary>
    private void OnDisable()
    {
        // Stops only a valid instance, so a floor that never played sound makes no audio call.
        if (movingSound.isValid())
            Singleton<AudioManager>.Instance.StopLooping(movingSound, true);
    }
}
