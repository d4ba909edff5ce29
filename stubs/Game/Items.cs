// Stand-in for the game's own classes, written from the plug-in's calls: items and scrap (Item,
// GrabbableObject, LungProp) and the scan label a piece carries (ScanNodeProperties).
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// An item's shared properties, one object for every piece of that item.
/// </summary>
public class Item
{
    public string itemName;
    public bool isScrap;
    /// <summary>
    /// Carried in both hands; a one-handed piece gets the small collect sound.
    /// </summary>
    public bool twoHanded;
    public int minValue;
    public int maxValue;
    /// <summary>
    /// The tilt a piece rests at on the floor, and its height above the floor.
    /// </summary>
    public Vector3 restingRotation;
    public float verticalOffset;
    /// <summary>
    /// The object a spawned piece is copied from; keep it inactive, as a prefab is out of the
    /// scene.
    /// </summary>
    public GameObject spawnPrefab;
}

/// <summary>
/// The label a scan shows over a piece.
/// </summary>
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
}

/// <summary>
/// A piece that can be picked up. Dropped or spawned, it falls to the floor below it over
/// FallSeconds, moving in its parent's space from startFallingPosition to targetFloorPosition.
/// </summary>
public class GrabbableObject : NetworkBehaviour
{
    private const float FallSeconds = 0.5f;

    public Item itemProperties;
    public int scrapValue;
    public Collider[] propColliders = new Collider[0];

    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public bool isInFactory;

    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public bool hasHitGround = true;
    public bool reachedFloorTarget = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }

    /// <summary>
    /// Finds the floor below with a ray down and starts the fall to it, resting verticalOffset
    /// above it; with no floor the piece stays where it is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallToGround(bool justSpawned = false)
    {
        fallTime = 0f;
        hasHitGround = false;
        reachedFloorTarget = false;
        startFallingPosition = transform.localPosition;
        Vector3 floor = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMask : ~0;
        if (Physics.Raycast(transform.position, new Vector3(0f, -1f, 0f), out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore))
            floor = hit.point + new Vector3(0f, itemProperties != null ? itemProperties.verticalOffset : 0f, 0f);
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }

    /// <summary>
    /// Called once a piece has been put at its resting spot by other means than the fall; the
    /// stand-in has nothing that depends on it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeAfterPositioning()
    {
    }

    private void Update()
    {
        if (reachedFloorTarget || isHeld || isPocketed || isHeldByEnemy)
            return;
        fallTime = Mathf.MoveTowards(fallTime, 1f, Time.deltaTime / FallSeconds);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f)
        {
            reachedFloorTarget = true;
            hasHitGround = true;
        }
    }
}

/// <summary>
/// The facility's power source, carried like scrap.
/// </summary>
public class LungProp : GrabbableObject
{
}
