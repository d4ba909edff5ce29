using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Scrap, turrets and mines can spawn on the ceiling on Gravity days. Which ones is picked from
/// the network object's number and the map seed, so every client reaches the same answer with no
/// messages. Geometry is found by raycasting up, which needs no server state.
/// </summary>
internal static class CeilingPlacement {
    /// <summary>
    /// Only layers 8, 11 and 28 are searched; hits on any other layer are ignored.
    /// </summary>
    private const int ItemFloorMask = (1 << 8) | (1 << 11) | (1 << 28);
    private const float MinHeight = 1.5f;

    /// <summary>True when this spawn is chosen to go on the ceiling. Cheap: safe every frame.</summary>
    public static bool Chosen(ulong id, Vector3 position) {
        var round = StartOfRound.Instance;
        // Only before the ship lands, only on Gravity days, and only for positions at or below y =
        // -100. Anything else keeps its normal spawn.
        if (!GravityWeather.Ready || round == null || round.shipHasLanded
            || round.currentLevel == null
            || round.currentLevel.currentWeather != GravityWeather.Id
            || position.y > -100f) {
            return false;
        }
        // Mixes the object number with the map seed, so the same object on the same map gives the
        // same answer on every client. unchecked lets the multiplications wrap instead of
        // throwing.
        int hash = unchecked((int)id * -1640531535 + round.randomMapSeed * 40503);
        hash = unchecked((hash ^ (int)((uint)hash >> 15)) * -2048144777);
        // The mixed value is taken modulo 1000 and compared with the chance scaled to 1000. At the
        // default 0.40, values 0 to 399 pass, about 40 spawns in every 100. A chance of 0 picks
        // nothing and 1 picks everything.
        return (uint)(hash ^ (int)((uint)hash >> 13)) % 1000u < GravityFlip.CeilingChance.Value * 1000f;
    }

    /// <summary>
    /// The same search without the explanation.
    /// </summary>
    public static bool FindCeiling(Vector3 from, out Vector3 point)
        => FindCeiling(from, out point, out _);

    /// <summary>
    /// Returns the nearest building surface above, or false. why always says what the ray found,
    /// for the trace. The ray starts 0.2 m above and reaches MaxRise + 2 m, which is 12 m at the
    /// default 10.
    /// </summary>
    public static bool FindCeiling(Vector3 from, out Vector3 point, out string why) {
        point = default;
        // The whole chain, not the first hit.
        RaycastHit[] all = Physics.RaycastAll(from + Vector3.up * 0.2f, Vector3.up,
            GravityFlip.MaxRise.Value + 2f, ItemFloorMask, QueryTriggerInteraction.Ignore);
        // Networked props are skipped: they are not part of the building.
        RaycastHit[] hits = all.Where(h => h.collider.GetComponentInParent<NetworkObject>() == null)
            .OrderBy(h => h.distance).ToArray();
        if (hits.Length == 0) {
            // When every hit was a network prop, their names are listed so the trace shows what
            // was in the way.
            why = all.Length == 0 ? "no hit" : "only network props (" + string.Join(", ", all.Select(h => h.collider.name)) + ")";
            return false;
        }
        RaycastHit h0 = hits[0];
        // why is built before the height check, so a rejected low hit is still explained.
        why = $"hit {h0.collider.name} (layer {h0.collider.gameObject.layer}) at {h0.distance:F2} m"
            + (all.Length > hits.Length ? $", skipped {all.Length - hits.Length} network props" : "");
        // Only the nearest hit is judged. A surface under 1.5 m rejects the spot rather than
        // looking further up.
        if (h0.distance < MinHeight) { return false; }
        point = h0.point;
        return true;
    }

    public static void Trace(string what, ulong id, Vector3 pos, bool chosen, string result) {
        var round = StartOfRound.Instance;
        CosmicPlugin.Log.LogInfo($"ceiling {what} #{id} at ({pos.x:F2}, {pos.y:F2}, {pos.z:F2}): chosen {chosen}, landed {round.shipHasLanded}, dungeon done {RoundManager.Instance != null && RoundManager.Instance.dungeonCompletedGenerating}, frame {Time.frameCount}: {result}");
    }

    /// <summary>
    /// For turrets and mines already at their spawn. They move only when chosen and a ceiling is
    /// found; otherwise they are left untouched.
    /// </summary>
    public static void Mount(NetworkBehaviour b) {
        Transform t = b.NetworkObject.transform;
        if (!Chosen(b.NetworkObjectId, t.position)) { return; }
        bool found = FindCeiling(t.position, out Vector3 point, out string why);
        // Logged before the found check so misses are traced too.
        Trace(b.GetType().Name, b.NetworkObjectId, t.position, true, why);
        if (!found) { return; }
        // Rotating 180 degrees about forward flips up and down while keeping the heading.
        t.SetPositionAndRotation(point, Quaternion.AngleAxis(180f, t.forward) * t.rotation);
    }

    /// <summary>
    /// Looks at the target using the mount's up rather than the world's, so an upside-down
    /// turret aims the same way as an upright one.
    /// </summary>
    public static void TurretLookAt(Transform compass, Transform target)
        => compass.LookAt(target, compass.parent != null ? compass.parent.up : Vector3.up);

    /// <summary>The mine's own up: downward for a mine on the ceiling.</summary>
    public static Vector3 MineUp(Landmine mine)
        => mine.NetworkObject.transform.up;
}

/// <summary>The two mounts, on the server where the spawn happens.</summary>
[HarmonyPatch]
internal static class CeilingPatches {
    /// <summary>
    /// Placed by replacing the first fall to the ground, not by moving the object afterwards.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), "FallToGround"), HarmonyPrefix]
    private static bool PlaceScrap(GrabbableObject __instance, bool justSpawned) {
        var g = __instance;
        // Only the first fall of freshly spawned scrap in the facility is replaced. The lung prop
        // and every later fall run the game's code unchanged.
        if (!justSpawned || !g.itemProperties.isScrap || g is LungProp || !g.isInFactory) {
            return true;
        }
        bool chosen = CeilingPlacement.Chosen(g.NetworkObjectId, g.transform.position);
        string why = "";
        // why stays empty when the item is not chosen.
        bool found = chosen && CeilingPlacement.FindCeiling(g.transform.position, out _, out why);
        // Traced only on Gravity days.
        if (GravityWeather.Ready && StartOfRound.Instance.currentLevel != null
                && StartOfRound.Instance.currentLevel.currentWeather == GravityWeather.Id) {
            CeilingPlacement.Trace(g.itemProperties.itemName, g.NetworkObjectId, g.transform.position, chosen, why);
        }
        if (!chosen) { return true; }
        // No ceiling this side: leave it where it falls.
        if (!CeilingPlacement.FindCeiling(g.transform.position, out var point)) { return true; }
        Vector3 rest = g.itemProperties.restingRotation;
        Quaternion upright = Quaternion.Euler(rest.x, g.transform.eulerAngles.y, rest.z);
        // Hangs the item below the ceiling by its usual resting offset. The resting tilt and spawn
        // heading are kept, then turned over about world forward.
        g.transform.SetPositionAndRotation(point + Vector3.down * g.itemProperties.verticalOffset, Quaternion.AngleAxis(180f, Vector3.forward) * upright);
        // The start and target of the fall are both this spot and the fall is marked finished, so
        // a later fall step has nowhere else to carry it.
        g.startFallingPosition = g.transform.localPosition;
        g.targetFloorPosition = g.transform.localPosition;
        g.fallTime = 1f;
        g.hasHitGround = true;
        g.reachedFloorTarget = true;
        g.InitializeAfterPositioning();
        // Registered so GhostScrap knows this item is on the ceiling.
        GhostScrap.AddToCeiling(g);
        // false skips the game's FallToGround.
        return false;
    }

    [HarmonyPatch(typeof(Turret), "Start"), HarmonyPostfix]
    private static void PlaceTurret(Turret __instance) => CeilingPlacement.Mount(__instance);

    [HarmonyPatch(typeof(Landmine), "Start"), HarmonyPostfix]
    private static void PlaceMine(Landmine __instance) => CeilingPlacement.Mount(__instance);

    /// <summary>
    /// Where the detonation reads the world's up, it reads the mine's own up instead.
    /// </summary>
    [HarmonyPatch(typeof(Landmine), "Detonate"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> MineBlastUp(IEnumerable<CodeInstruction> code) {
        MethodInfo up = AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.up));
        foreach (CodeInstruction c in code) {
            if (c.Calls(up)) {
                // Detonate is an instance method, so argument 0 is the mine that MineUp takes.
                var forMine = new CodeInstruction(OpCodes.Ldarg_0);
                // The labels move to the load, so a jump to the old call still loads the mine
                // first; otherwise MineUp would have no argument.
                forMine.labels.AddRange(c.labels);
                c.labels.Clear();
                yield return forMine;
                c.operand = AccessTools.Method(typeof(CeilingPlacement), nameof(CeilingPlacement.MineUp));
            }
            yield return c;
        }
    }

    /// <summary>
    /// Every Turret method that calls Transform.LookAt(Transform) calls
    /// CeilingPlacement.TurretLookAt instead.
    /// </summary>
    [HarmonyPatch]
    private static class TurretAim {
        private static readonly MethodInfo LookAt = AccessTools.Method(typeof(Transform), nameof(Transform.LookAt), new[] { typeof(Transform) });

        /// <summary>
        /// Targets are found by reading method bodies, so any Turret method that makes the call is
        /// picked up without being named.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
            => AccessTools.GetDeclaredMethods(typeof(Turret))
                .Where(m => !m.IsAbstract && m.GetMethodBody() != null
                    && PatchProcessor.ReadMethodBody(m).Any(i => Equals(i.Value, LookAt)));
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
            MethodInfo turret = AccessTools.Method(typeof(CeilingPlacement), nameof(CeilingPlacement.TurretLookAt));
            foreach (CodeInstruction c in code) {
                if (c.Calls(LookAt)) {
                    // Instance LookAt takes the transform, then the target, from the stack. That
                    // is the same order as TurretLookAt's two parameters, so only the call kind
                    // changes.
                    c.opcode = OpCodes.Call;
                    c.operand = turret;
                }
                yield return c;
            }
        }
    }
}
