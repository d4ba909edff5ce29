// Stand-in for the game's own classes, written from the plug-in's calls: the facility's hazards
// (Turret, Landmine) and its doors (EntranceTeleport).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// A turret that turns its aiming transform towards the nearest player in sight.
/// </summary>
public class Turret : NetworkBehaviour
{
    public Transform aimTransform;
    public float range = 30f;
    /// <summary>
    /// The player being aimed at, or null.
    /// </summary>
    public PlayerControllerB targetPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (aimTransform == null)
            aimTransform = transform;
    }

    private void Update()
    {
        targetPlayer = PlayerInSight();
        if (targetPlayer != null)
            AimAt(targetPlayer.transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AimAt(Transform playerTransform)
    {
        aimTransform.LookAt(playerTransform);
    }

    // The nearest living player within range with no building between.
    private PlayerControllerB PlayerInSight()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
            return null;
        Vector3 from = aimTransform.position;
        return round.allPlayerScripts
            .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead)
            .Select(p => (player: p, to: p.transform.position + new Vector3(0f, 1f, 0f) - from))
            .Where(s => s.to.magnitude <= range
                && !Physics.Raycast(from, s.to, s.to.magnitude, round.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
            .OrderBy(s => s.to.magnitude)
            .Select(s => s.player)
            .FirstOrDefault();
    }
}

/// <summary>
/// A mine that goes off when a living player comes within TriggerDistance of it. The blast is
/// a metre above the mine.
/// </summary>
public class Landmine : NetworkBehaviour
{
    private const float TriggerDistance = 1f;

    public bool hasExploded;
    /// <summary>
    /// Where the blast went off.
    /// </summary>
    public Vector3 blastPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        hasExploded = false;
    }

    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        if (hasExploded || round == null)
            return;
        if (round.allPlayerScripts.Any(p => p != null && p.isPlayerControlled && !p.isPlayerDead
                && Vector3.Distance(p.transform.position, transform.position) < TriggerDistance))
            Detonate();
    }

    /// <summary>
    /// Sets off the blast at the mine's position plus the world's up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate()
    {
        hasExploded = true;
        blastPosition = transform.position + Vector3.up;
        Console.WriteLine("mine #" + NetworkObjectId + " blast at " + blastPosition);
    }
}

/// <summary>
/// One side of a facility door. Doors pair by entranceId: the outside side (isEntranceToBuilding)
/// takes a player in, the inside side takes them out, each to where the other side stands.
/// </summary>
public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;

    public void TeleportPlayer(PlayerControllerB player)
    {
        EntranceTeleport other = FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        if (other == null)
            return;
        player.transform.position = other.transform.position;
        player.isInsideFactory = isEntranceToBuilding;
        player.fallValue = 0f;
    }
}
