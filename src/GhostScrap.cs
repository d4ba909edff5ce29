using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Scrap on the side opposite this client's own gravity is tinted see-through and its colliders
/// are turned off. Per client: what the other players see is theirs.
/// </summary>
internal sealed class GhostScrap {
    private const float Opacity = 0.45f;
    private static readonly Color CeilingTint = new Color(1f, 0.18f, 0.12f);
    private static readonly Color FloorTint = new Color(0.2f, 0.5f, 1f);

    /// <summary>
    /// Holds what a ghost changed so it can be undone. Saved[i] holds the materials of
    /// Renderers[i].
    /// </summary>
    private sealed class Ghost {
        public Renderer[] Renderers;
        public Material[][] Saved;
        public Collider[] Colliders;
    }

    private readonly Dictionary<GrabbableObject, Ghost> ghosts = new Dictionary<GrabbableObject, Ghost>();
    private float nextScan;
    private Material ceilingMat, floorMat;
    private GrabbableObject[] items = new GrabbableObject[0];
    private string lastSummary;

    /// <summary>Scrap placed on the ceiling on the current map.</summary>
    internal static readonly HashSet<GrabbableObject> OnCeiling = new HashSet<GrabbableObject>();
    /// <summary>Scrap that has been held or pocketed; it is never ghosted again.</summary>
    internal static readonly HashSet<GrabbableObject> Handled = new HashSet<GrabbableObject>();
    private static int placedSeed = int.MinValue;

    /// <summary>
    /// A new map seed empties the set first, so scrap from the last map is dropped. Starting at
    /// int.MinValue makes the first call clear too.
    /// </summary>
    internal static void AddToCeiling(GrabbableObject item) {
        int seed = StartOfRound.Instance.randomMapSeed;
        if (seed != placedSeed) {
            OnCeiling.Clear();
            placedSeed = seed;
        }
        OnCeiling.Add(item);
    }

    internal int Ghosts => ghosts.Count;
    internal bool IsGhost(GrabbableObject g) => ghosts.ContainsKey(g);

    public void Tick(bool on) {
        if (!on) {
            if (ghosts.Count > 0) { RestoreAll(); }
            return;
        }
        if (Time.time >= nextScan) {
            // Rescanned twice a second rather than every frame.
            nextScan = Time.time + 0.5f;
            items = Object.FindObjectsOfType<GrabbableObject>();
        }
        // True while this client is reversed.
        bool mine = GravityFlip.LocalActive;
        int ceilingGhosts = 0, floorGhosts = 0;
        foreach (GrabbableObject g in items) {
            // Objects destroyed since the last scan read as null.
            if (g == null) { continue; }
            // Once held, scrap belongs to neither side any more.
            if (g.isHeld || g.isHeldByEnemy || g.isPocketed) {
                Handled.Add(g);
                OnCeiling.Remove(g);
            }
            bool roofed = OnCeiling.Contains(g);
            // A ghost is scrap on the other side from this client: on the ceiling while normal, or
            // on the floor while reversed. Floor scrap counts only inside the facility, and
            // handled scrap never counts.
            bool ghost = g.itemProperties != null && g.itemProperties.isScrap
                && !Handled.Contains(g) && roofed != mine
                && (roofed || g.isInFactory);
            bool present = ghosts.ContainsKey(g);
            if (ghost && !present) { Make(g, roofed); } else if (!ghost && present) { Restore(g); }
            if (ghost) { if (roofed) { ceilingGhosts++; } else { floorGhosts++; } }
        }
        // Destroyed under a ghost: nothing left to restore, and the dictionary must not keep it.
        foreach (GrabbableObject gone in ghosts.Keys.Where(k => k == null).ToList()) { ghosts.Remove(gone); }
        Handled.RemoveWhere(g => g == null);
        OnCeiling.RemoveWhere(g => g == null);
        var summary = $"{(mine ? "flipped" : "normal")}: {ceilingGhosts} ceiling ghosts, {floorGhosts} floor ghosts, {OnCeiling.Count} scrap on the ceiling";
        // Logged only when a count or the side changes.
        if (summary != lastSummary) {
            lastSummary = summary;
            CosmicPlugin.Log.LogInfo("ghost scrap " + summary);
        }
    }

    private void Make(GrabbableObject g, bool ceiling) {
        Material m = Mat(ceiling);
        // Everything that draws, not the top renderer: most scrap keeps its rig in a child.
        var rs = g.GetComponentsInChildren<Renderer>(true)
            .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
        // The materials are saved before the swap below overwrites them.
        var ghost = new Ghost {
            Renderers = rs,
            Saved = rs.Select(r => r.sharedMaterials).ToArray(),
            // Only colliders that are on, and none of the tagged ones.
            Colliders = (g.propColliders ?? new Collider[0]).Where(c => c != null && c.enabled
                && !c.gameObject.CompareTag("InteractTrigger") && !c.gameObject.CompareTag("DoNotSet")
                && !c.gameObject.CompareTag("Enemy")).ToArray(),
        };
        foreach (Renderer r in rs) {
            // Every slot gets the ghost material, and a renderer with no slots still gets one.
            r.sharedMaterials = Enumerable.Repeat(m, Mathf.Max(1, r.sharedMaterials.Length)).ToArray();
        }
        // Restore re-enables only these, so a collider that was already off stays off.
        foreach (Collider c in ghost.Colliders) { c.enabled = false; }
        ghosts[g] = ghost;
    }

    private void Restore(GrabbableObject g) {
        if (!ghosts.TryGetValue(g, out Ghost ghost)) { return; }
        ghosts.Remove(g);
        for (int i = 0; i < ghost.Renderers.Length; i++) {
            if (ghost.Renderers[i] != null) { ghost.Renderers[i].sharedMaterials = ghost.Saved[i]; }
        }
        // Picked up or pocketed while ghosted: the colliders are left to the game.
        if (g.isHeld || g.isHeldByEnemy || g.isPocketed) { return; }
        foreach (Collider c in ghost.Colliders) { if (c != null) { c.enabled = true; } }
    }

    private void RestoreAll() {
        foreach (GrabbableObject g in ghosts.Keys.ToList()) { if (g != null) { Restore(g); } }
        // Also drops destroyed keys that the loop above skipped.
        ghosts.Clear();
        // Cleared so the next active tick logs its summary again.
        lastSummary = null;
    }

    /// <summary>
    /// The see-through material of one side, made on first use and kept in its field.
    /// </summary>
    private Material Mat(bool ceiling) {
        Material m = ceiling ? ceilingMat : floorMat;
        if (m != null) { return m; }
        Color tint = ceiling ? CeilingTint : FloorTint;
        tint.a = Opacity;
        m = new Material(Shader.Find("HDRP/Lit")) { name = ceiling ? "Ghost (ceiling)" : "Ghost (floor)" };
        m.SetColor("_BaseColor", tint);
        // HDRP draws the alpha only on a transparent surface: surface type 1 and its keyword.
        m.SetFloat("_SurfaceType", 1f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        if (ceiling) { ceilingMat = m; } else { floorMat = m; }
        return m;
    }
}
