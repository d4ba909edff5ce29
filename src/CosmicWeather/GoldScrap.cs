using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using BepInEx.Configuration;

// Gold scrap is vanilla scrap worth more and dressed gold. A prefix on the value pick
// multiplies the value, a postfix on the value sync dresses the piece, and the ship's
// collect sound is swapped for gold pieces. itemProperties are one asset shared by the
// whole game, so a piece is remembered by identity.

    internal static class GoldScrap
    {
        internal static ConfigEntry<bool> Enabled, CustomSound;
        internal static ConfigEntry<float> Chance, ValueMultiplier;

        private static readonly HashSet<GrabbableObject> gold = new HashSet<GrabbableObject>();
        private static readonly HashSet<GrabbableObject> styled = new HashSet<GrabbableObject>();
        private static Material plainGold; // for materials of shaders other than HDRP/Lit

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("GoldScrap", "Enabled", true, "Some scrap spawns as a gold variant.");
            Chance = c.Bind("GoldScrap", "Chance", 0.03f,
                "Chance for each piece of scrap to be gold (0 to 1).");
            ValueMultiplier = c.Bind("GoldScrap", "ValueMultiplier", 3f,
                "Gold scrap is worth this many times the normal value.");
            CustomSound = c.Bind("GoldScrap", "CustomCollectSound", true,
                "Play the gold sound instead of the normal one when gold scrap is collected in the ship.");
        }

        public static bool IsGold(GrabbableObject g)
        {
            return g != null && gold.Contains(g);
        }

        // The choice is made from the object's own netcode id and the level's seed.
        private static bool Chosen(GrabbableObject g)
        {
            var round = StartOfRound.Instance;
            var roundManager = RoundManager.Instance;
            // Only scrap valued after the dungeon is built and before the ship lands can be gold,
            // so any later value pick leaves a piece plain.
            if (!Enabled.Value || round == null || roundManager == null
                || round.shipHasLanded || !roundManager.dungeonCompletedGenerating)
                return false;
            if (!g.itemProperties.isScrap || g is LungProp)
                return false;
            unchecked
            {
                // The hash uses only the object's id and the seed, so every client makes the same
                // choice without a message. unchecked lets the products wrap.
                int h = (int)g.NetworkObjectId * -2048144777 + round.randomMapSeed * -1028477379 + (int)0x9E3779B9;
                h = (h ^ (int)((uint)h >> 16)) * (int)0x9E3779B1;
                h = h ^ (int)((uint)h >> 13);
                // a weather's own chance replaces the preset's wherever the level is under one
                float p = roundManager.currentLevel != null && WeatherScrap.GoldChance(roundManager.currentLevel.currentWeather, out float w)
                    ? w : Chance.Value;
                // With a chance of 0.03, the remainders 0 to 299 of 10000 pass, so 3 pieces in
                // 100. A chance of 1 or more always passes, and 0 or less never does.
                return (uint)h % 10000 < p * 10000f;
            }
        }

        // At a value pick: a chosen piece is marked gold once and its value multiplied.
        public static void OnValueSet(GrabbableObject g, ref int value)
        {
            // A piece already in gold keeps its value on a second pick instead of being multiplied
            // again.
            if (gold.Contains(g) || !Chosen(g))
                return;
            gold.Add(g);
            // Being a prefix, this makes the original store the multiplied value: 40 × 3 gives
            // 120, rounded to the nearest whole number.
            value = Mathf.RoundToInt(value * ValueMultiplier.Value);
        }

        // Dresses a gold piece once: gold materials and a "Gold" scan header.
        public static void Style(GrabbableObject g)
        {
            // styled.Add returns false for a piece already dressed, so each piece is dressed once.
            if (g == null || !gold.Contains(g) || !styled.Add(g))
                return;
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r.gameObject.layer == 22) // effects and target indicators
                    continue;
                // sharedMaterials hands back a copy of the array, so it must be written back.
                // Swapping per renderer leaves the source materials untouched, and plain pieces of
                // the same item stay plain.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = Golden(mats[i]);
                r.sharedMaterials = mats;
            }
            var node = g.GetComponentInChildren<ScanNodeProperties>();
            // The prefix check keeps the header from becoming "Gold Gold".
            if (node != null && !node.headerText.StartsWith("Gold "))
                node.headerText = "Gold " + node.headerText;
            CosmicPlugin.Log.LogInfo("gold " + g.itemProperties.itemName + ", value " + g.scrapValue);
        }

        private static readonly Dictionary<Material, Material> golden = new Dictionary<Material, Material>();
        private static readonly Color GoldColor = new Color(1f, 0.84f, 0.5f);

        // A gold metal copy of each HDRP/Lit material; any other shader gets plain gold.
        private static Material Golden(Material m)
        {
            if (m == null)
                return null;
            // Each source material is copied once, and every gold piece shares the copies.
            if (golden.TryGetValue(m, out Material ready))
                return ready;
            Material g;
            if (m.shader != null && m.shader.name == "HDRP/Lit")
            {
                g = new Material(m) { name = m.name + " (gold)" };
                Metal(g);
            }
            else
            {
                if (plainGold == null)
                {
                    plainGold = new Material(Shader.Find("HDRP/Lit")) { name = "Gold" };
                    Metal(plainGold);
                }
                // Every material of another shader maps to the one shared plainGold.
                g = plainGold;
            }
            golden[m] = g;
            return g;
        }

        private static void Metal(Material g)
        {
            // The colour map is cleared so GoldColor alone sets the colour. Equal remap bounds pin
            // metallic at 0.8 whatever a mask texture holds.
            g.SetTexture("_BaseColorMap", null);
            g.SetColor("_BaseColor", GoldColor);
            g.SetFloat("_Metallic", 0.8f);
            g.SetFloat("_Smoothness", 0.55f);
            if (g.HasProperty("_MetallicRemapMin"))
            {
                g.SetFloat("_MetallicRemapMin", 0.8f);
                g.SetFloat("_MetallicRemapMax", 0.8f);
            }
            if (g.HasProperty("_SmoothnessRemapMin"))
            {
                g.SetFloat("_SmoothnessRemapMin", 0.45f);
                g.SetFloat("_SmoothnessRemapMax", 0.6f);
            }
            // Emission is turned black and its map removed so that formerly glowing parts don't
            // glow through the gold.
            if (g.HasProperty("_EmissiveColor"))
                g.SetColor("_EmissiveColor", Color.black);
            if (g.HasProperty("_EmissiveColorLDR"))
                g.SetColor("_EmissiveColorLDR", Color.black);
            g.DisableKeyword("_EMISSIVE_COLOR_MAP");
            if (g.HasProperty("_EmissiveColorMap"))
                g.SetTexture("_EmissiveColorMap", null);
        }

        // Stands in for PlayOneShot in the new-scrap display: the first piece on display
        // decides whether the gold sound replaces the collect sound.
        public static void PlayCollect(AudioSource source, AudioClip clip)
        {
            var hud = HUDManager.Instance;
            // Only the first item on display counts. If the HUD is missing or the list is empty, g
            // is null, IsGold is false and the normal clip plays.
            GrabbableObject g = hud != null && hud.itemsToBeDisplayed.Count > 0 ? hud.itemsToBeDisplayed[0] : null;
            // Only the two collect clips are replaced; any other clip passes through unchanged.
            if (CustomSound.Value && IsGold(g) && (clip == hud.displayCollectedScrapSFX || clip == hud.displayCollectedScrapSFXSmall)
                && CosmicWeather.Assets != null)
            {
                source.PlayOneShot(CosmicWeather.Assets.transform.Find("GoldCollect")
                    .GetComponent<AudioSource>().clip);
                CosmicPlugin.Log.LogInfo("gold collect sound for " + g.itemProperties.itemName);
            }
            else
                source.PlayOneShot(clip);
        }
    }

    [HarmonyPatch]
    internal static class GoldScrapPatches
    {
        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetScrapValue))]
        [HarmonyPrefix]
        private static void ValueSet(GrabbableObject __instance, ref int setValueTo)
        {
            GoldScrap.OnValueSet(__instance, ref setValueTo);
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
        [HarmonyPostfix]
        private static void ValuesSynced(NetworkObjectReference[] spawnedScrap)
        {
            if (spawnedScrap == null)
                return;
            // A reference that fails to resolve is skipped. An object without a GrabbableObject
            // passes null, which Style ignores.
            foreach (NetworkObjectReference r in spawnedScrap)
                if (r.TryGet(out NetworkObject no))
                    GoldScrap.Style(no.GetComponent<GrabbableObject>());
        }

        // Every PlayOneShot(clip) in DisplayNewScrapFound goes through PlayCollect.
        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplayNewScrapFound))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CollectSound(IEnumerable<CodeInstruction> code)
        {
            System.Reflection.MethodInfo play = AccessTools.Method(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip) });
            foreach (CodeInstruction i in code)
            {
                // PlayCollect takes (source, clip) in the order the instance call leaves them on
                // the stack, so the call is swapped in place. Editing the same instruction keeps
                // any labels on it.
                if (i.Calls(play))
                {
                    i.opcode = OpCodes.Call;
                    i.operand = AccessTools.Method(typeof(GoldScrap), nameof(GoldScrap.PlayCollect));
                }
                yield return i;
            }
        }
    }
