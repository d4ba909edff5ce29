using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Gravity reversal for players inside the facility. Each client flips its own character, which
/// is what keeps other players from being dragged around.
/// </summary>
internal static class GravityFlip {
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> ForceAllMoons;
    internal static ConfigEntry<float> Chance;
    internal static ConfigEntry<float> Period;
    internal static ConfigEntry<float> Duration;
    internal static ConfigEntry<float> MaxRise;
    internal static ConfigEntry<float> ArrivalGrace;
    internal static ConfigEntry<float> CeilingChance;

    /// <summary>True only while this client's own gravity is reversed. Read by the patches.</summary>
    public static bool LocalActive;

    // The height a reversed player stops rising at where there is no ceiling above.
    private static float limitY;
    /// <summary>
    /// Set by each Move and read by Grounded. While true, the player is held in place.
    /// </summary>
    private static bool atLimit;

    public const float WarningSeconds = 2f;
    /// <summary>
    /// This is the 6 m given in the MaxRiseMetres text.
    /// </summary>
    private const float CeilingReach = 6f;     // how far above an upside-down player to look for a ceiling

    /// <summary>
    /// Sets the rise limit from where the player stands when gravity flips.
    /// </summary>
    public static void Begin(PlayerControllerB p) {
        // For example, standing at y = -150 with the default 10 m gives a limit of -140.
        limitY = p.transform.position.y + MaxRise.Value;
        atLimit = false;
    }

    public static void Bind(ConfigFile c) {
        Enabled = c.Bind("GravityFlip", "Enabled", true, "The Gravity weather reverses gravity on a timer for players inside the facility.");
        Chance = c.Bind("GravityFlip", "Chance", 0.20f, "Chance per moon per day of Gravity weather (0 to 1). The three weathers share one roll; if their chances add up to more than 1 they are scaled down together.");
        ForceAllMoons = c.Bind("GravityFlip", "ForceAllMoons", false, "Every moon gets Gravity weather. For testing.");
        CeilingChance = c.Bind("GravityFlip", "CeilingChance", 0.40f, "Share of the facility's scrap, turrets and mines that spawn on the ceiling on Gravity days (0 to 1).");
        ArrivalGrace = c.Bind("GravityFlip", "ArrivalGraceSeconds", 5f, "A player who has come through a facility door within this many seconds sits out a flip that starts, so the door's own hazards cannot catch them with no warning.");
        Period = c.Bind("GravityFlip", "PeriodSeconds", 45f, "Seconds from the start of one flip to the start of the next.");
        Duration = c.Bind("GravityFlip", "DurationSeconds", 12f, "Seconds gravity stays reversed.");
        MaxRise = c.Bind("GravityFlip", "MaxRiseMetres", 10f, "Safety limit where there is no ceiling overhead: a player stops rising after this far, and cannot walk until gravity returns. Under a ceiling up to 6 m above that, the player rises to it and walks on it.");
    }

    /// <summary>
    /// This client's own player, once the network exists.
    /// </summary>
    public static PlayerControllerB Local
        => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    private static bool Applies(CharacterController c) {
        if (!LocalActive) { return false; }
        var p = Local;
        // Only this client's own controller, and never on a ladder, so ladders and other players
        // move as usual.
        return p != null && c == p.thisController && !p.isClimbingLadder;
    }

    /// <summary>
    /// While reversed, a player standing against the ceiling, or held at the limit, counts as
    /// grounded.
    /// </summary>
    public static bool Grounded(CharacterController c)
        => !Applies(c) ? c.isGrounded : atLimit || (c.collisionFlags & CollisionFlags.Above) != 0;

    /// <summary>
    /// The game's motion is mirrored in Y, so falling becomes rising.
    /// </summary>
    public static CollisionFlags Move(CharacterController c, Vector3 v) {
        if (!Applies(c)) { return c.Move(v); }
        v.y = -v.y;
        float y = c.transform.position.y;
        // The player is at the limit only when this step would reach it and no ceiling is within
        // reach. Under a ceiling the player keeps rising until it meets it.
        atLimit = y + v.y >= limitY && !CeilingAbove(c);
        if (atLimit) {
            // The remaining distance up to the limit, and XZ stops.
            v.y = Mathf.Max(0f, limitY - y);
            v.x = 0f;
            v.z = 0f;
        }
        return c.Move(v);
    }

    // A ceiling over a reversed player, within reach of the top of the controller.
    private static bool CeilingAbove(CharacterController c)
        => Physics.Raycast(c.transform.position + Vector3.up * (c.center.y + c.height / 2f - 0.05f),
            Vector3.up, CeilingReach, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

    /// <summary>Mirrors the camera flip setting while reversed. Substituted by the transpiler.</summary>
    public static bool MirrorControls(IngamePlayerSettings s) => s.flipCamera != LocalActive;
}

/// <summary>
/// Every player method that reads the controller's grounded state, moves the controller or reads
/// the camera flip setting is redirected through GravityFlip.
/// </summary>
[HarmonyPatch]
internal static class GravityFlipPatches {
    private static readonly MethodInfo GetGrounded = AccessTools.PropertyGetter(typeof(CharacterController), nameof(CharacterController.isGrounded));
    private static readonly MethodInfo Move = AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move));
    private static readonly FieldInfo FlipCamera = AccessTools.Field(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.flipCamera));

    private static bool Uses(MethodBase m) {
        // Only methods with a body can be read.
        if (m.IsAbstract || m.IsGenericMethod || m.GetMethodBody() == null) { return false; }
        return PatchProcessor.ReadMethodBody(m).Any(i =>
            Equals(i.Value, GetGrounded) || Equals(i.Value, Move) || Equals(i.Value, FlipCamera));
    }
    private static IEnumerable<MethodBase> TargetMethods() {
        var found = AccessTools.GetDeclaredMethods(typeof(PlayerControllerB))
            .Where(Uses).ToList();
        // Logs which methods matched, since the list follows the game's code.
        CosmicPlugin.Log.LogInfo("gravity flip patches: " + string.Join(", ", found.Select(m => m.Name)));
        return found;
    }
    /// <summary>
    /// Each replacement is static and takes the instance as its first parameter. The object the
    /// getter, Move or field load consumed becomes the argument, so the stack is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
        foreach (CodeInstruction c in code) {
            if (c.Calls(GetGrounded)) {
                // Call, not callvirt, because the replacement is static.
                c.opcode = OpCodes.Call;
                c.operand = AccessTools.Method(typeof(GravityFlip), nameof(GravityFlip.Grounded));
            } else if (c.Calls(Move)) {
                c.opcode = OpCodes.Call;
                c.operand = AccessTools.Method(typeof(GravityFlip), nameof(GravityFlip.Move));
            } else if (c.LoadsField(FlipCamera)) {
                c.opcode = OpCodes.Call;
                c.operand = AccessTools.Method(typeof(GravityFlip), nameof(GravityFlip.MirrorControls));
            }
            yield return c;
        }
    }
}

/// <summary>
/// While this client's gravity is reversed, the game's near-ground check on its own player
/// always answers no.
/// </summary>
[HarmonyPatch]
internal static class GravityFlipNearGround {
    [HarmonyPatch(typeof(PlayerControllerB), "IsPlayerNearGround"), HarmonyPrefix]
    private static bool NearGround(PlayerControllerB __instance, ref bool __result) {
        // Any other player, or normal gravity, runs the game's own check.
        if (!GravityFlip.LocalActive || __instance != GravityFlip.Local) { return true; }
        // Nothing below a reversed player is ground.
        __result = false;
        return false;
    }

    /// <summary>
    /// Hands every player to the flip controller after the game's own update.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPostfix]
    private static void AfterPlayerUpdate(PlayerControllerB __instance) {
        // Runs for every player's Update, not only the local player's. The controller may not
        // exist yet.
        if (GravityFlipController.Instance != null) {
            GravityFlipController.Instance.ApplyTo(__instance);
        }
    }
}
