/*
 * Adds a custom weather to the game, rolls it and two more weathers onto moons each day, scales
 * scrap on those days and shows their names on screens. Awake binds the config, applies every
 * Harmony patch in the assembly and creates one persistent object holding the controllers. The
 * StartOfRound.Start postfix appends the weather to TimeOfDay.effects and takes its array index as
 * its id; the SetPlanetsWeather postfix retries that install if needed and then rolls the
 * weathers. During SpawnScrapInLevel the round's scrap multipliers are scaled and then restored.
 * PoseRecorder keeps a fixed ring of root and bone poses that can be read back by how many updates
 * ago they were recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = System.Random;

[BepInPlugin(Guid, "Cosmic Weather", "1.0.0")]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
public class CosmicPlugin : BaseUnityPlugin
{
	/// <summary>
	/// Also used as the Harmony id, so every patch from this plugin is grouped under it.
	/// </summary>
	public const string Guid = "local.cosmicweather";
	internal static ManualLogSource Log;

	/// <summary>
	/// These fields stay null until Awake binds them, so nothing may read them before the plugin
	/// has loaded.
	/// </summary>
	internal static ConfigEntry<float> Chance, GraceSeconds, IntervalSeconds, InvulnerableSeconds, OtherClonesOpacity, HitRadius,
		MusicVolume, SoundVolume;
	internal static ConfigEntry<int> ClonesPerPlayer;
	internal static ConfigEntry<int> Damage;
	internal static ConfigEntry<bool> ForceAllMoons, SafeInShip, Probe;

	void Awake()
	{
		// Assigned first so that the Bind calls and the patches below can already log.
		Log = Logger;
		Chance = Config.Bind("Weather", "Chance", 0.2f,
			"Chance per moon per day of Cosmic weather (0 to 1). The three weathers share one roll; if their chances add up to more than 1 they are scaled down together.");
		ForceAllMoons = Config.Bind("Weather", "ForceAllMoons", false, "Every moon gets Cosmic weather. For testing. A forced Gravity or Speedy comes first.");
		GraceSeconds = Config.Bind("Clones", "GraceSeconds", 30f, "Seconds after the ship's doors open before the first clones can appear. They also wait for each player to touch the ground outside the ship.");
		ClonesPerPlayer = Config.Bind("Clones", "ClonesPerPlayer", 3, "Clones chasing each player at once.");
		IntervalSeconds = Config.Bind("Clones", "IntervalSeconds", 1f,
			"How far behind the player each clone runs. Clone n runs n times this, and a new clone appears this often.");
		InvulnerableSeconds = Config.Bind("Clones", "InvulnerableSeconds", 2f, "Seconds a player cannot take damage after a clone hits them.");
		Damage = Config.Bind("Clones", "Damage", 40, "Damage when a clone catches a player. The clone keeps going.");
		HitRadius = Config.Bind("Clones", "HitRadius", 0.7f, "Contact distance in metres.");
		SafeInShip = Config.Bind("Clones", "SafeInShip", true, "Clones cannot hurt players inside the ship.");
		MusicVolume = Config.Bind("Audio", "MusicVolume", 0.45f, "Volume of the weather music (0 to 1). 0 turns it off.");
		SoundVolume = Config.Bind("Audio", "SoundVolume", 0.9f, "Volume of the clones' appear sounds (0 to 1).");
		OtherClonesOpacity = Config.Bind("Clones", "OtherClonesOpacity", 0.6f, "How solid other players' clones look (0 to 1). They cannot touch you.");
		Probe = Config.Bind("Debug", "ProbeLog", false, "Log the player rig once.");

		// Each feature binds its own sections into the same config file as the settings above.
		GravityFlip.Bind(Config);
		GoldScrap.Bind(Config);
		SpeedyWeather.Bind(Config);
		WeatherScrap.Bind(Config);

		var harmony = new Harmony(Guid);
		// Applies every [HarmonyPatch] class in this assembly, CosmicPatches and
		// WeatherScrap.Patch among them.
		harmony.PatchAll(Assembly.GetExecutingAssembly());

		// HideAndDontSave together with DontDestroyOnLoad keeps this object alive across scene
		// loads, and the three controllers share it.
		var go = new GameObject("CosmicController") { hideFlags = HideFlags.HideAndDontSave };
		Object.DontDestroyOnLoad(go);
		go.AddComponent<CosmicController>();
		go.AddComponent<GravityFlipController>();
		go.AddComponent<SpeedyController>();
		Log.LogInfo("Cosmic Weather loaded");
	}
}

internal static class CosmicWeather
{
	public const string Name = "Cosmic";
	/// <summary>
	/// Holds -2 until Install sets it to the weather's index in TimeOfDay.effects.
	/// </summary>
	public static LevelWeatherType Id = (LevelWeatherType)(-2);
	/// <summary>
	/// True only after an Install that got past both early returns; the other checks test it before
	/// they compare a weather against Id.
	/// </summary>
	public static bool Ready;
	public static ExtendedWeatherEffect Extended;
	public static GameObject Assets;

	/// <summary>
	/// Takes the enum by ref because the transpiled code leaves the value's address on the stack,
	/// where the constrained ToString call used to read it.
	/// </summary>
	public static string WeatherName(ref LevelWeatherType w) =>
		w == Id ? Name : w == GravityWeather.Id ? "Gravity" : w == SpeedyWeather.Id ? "Speedy" : w.ToString();

	public static void Install()
	{
		var tod = TimeOfDay.Instance;
		if (tod == null) return;
		// Cleared first, so an Install that fails partway leaves every user of Ready switched off.
		Ready = false;

		// The LethalLevelLoader lookup by display name is cached and runs only until it succeeds.
		if (Extended == null)
			Extended = PatchedContent.CustomExtendedWeatherEffects.FirstOrDefault(e => e.WeatherDisplayName == Name);
		if (Extended == null)
		{
			CosmicPlugin.Log.LogError("the Cosmic ExtendedWeatherEffect was not loaded by LethalLevelLoader");
			return;
		}
		Assets = Extended.GlobalObject;

		// An entry named Cosmic is reused, so repeated Install calls never append a second copy.
		int idx = Array.FindIndex(tod.effects, e => e != null && e.name == Name);
		if (idx < 0)
		{
			// The copy of the world object starts inactive, and the weather entry has no permanent
			// object.
			var world = Object.Instantiate(Extended.WorldObject);
			world.name = "CosmicWorld";
			world.SetActive(false);
			var w = new WeatherEffect { name = Name, effectObject = world, effectPermanentObject = null, lerpPosition = true, sunAnimatorBool = "" };
			// Read before the append, so idx is the new element's position: with 9 effects the
			// weather gets id 9.
			idx = tod.effects.Length;
			tod.effects = tod.effects.Append(w).ToArray();
		}

		Id = (LevelWeatherType)idx;
		Ready = true;
		CosmicPlugin.Log.LogInfo($"Cosmic installed as weather id {idx}");
		// The other two weathers install only when this one succeeded, because the earlier returns
		// skip these calls.
		GravityWeather.Install(tod);
		SpeedyWeather.Install(tod);
	}

	public static void Roll(StartOfRound sor)
	{
		if (!Ready) return;
		// The same randomMapSeed always gives the same sequence of rolls.
		var rng = new Random(sor.randomMapSeed + 7331);
		bool gravityEnabled = GravityWeather.Ready && GravityFlip.Enabled.Value;
		bool speedyEnabled = SpeedyWeather.Ready && SpeedyWeather.Enabled.Value;
		float gravityChance = gravityEnabled ? Mathf.Clamp01(GravityFlip.Chance.Value) : 0f;
		float speedyChance = speedyEnabled ? Mathf.Clamp01(SpeedyWeather.Chance.Value) : 0f;
		float cosmicChance = Mathf.Clamp01(CosmicPlugin.Chance.Value);
		// Keeps the three bands inside 0..1. Example: chances of 0.5, 0.4 and 0.3 add up to 1.2,
		// so scale is 0.833 and the bands end at 0.417, 0.75 and 1.0.
		float scale = gravityChance + speedyChance + cosmicChance > 1f
			? 1f / (gravityChance + speedyChance + cosmicChance)
			: 1f;
		foreach (var level in sor.levels)
		{
			// Drawn before the skip, so every level uses up one number and the later levels' rolls
			// do not depend on which levels are skipped.
			double roll = rng.NextDouble();
			if (!level.planetHasTime || level.overrideWeather) continue;
			LevelWeatherType? forced = null;
			// Forcing beats the roll, and Gravity beats Speedy, which beats Cosmic.
			if (gravityEnabled && GravityFlip.ForceAllMoons.Value)
				forced = GravityWeather.Id;
			else if (speedyEnabled && SpeedyWeather.ForceAllMoons.Value)
				forced = SpeedyWeather.Id;
			else if (CosmicPlugin.ForceAllMoons.Value)
				forced = Id;
			else if (roll < gravityChance * scale)
				forced = GravityWeather.Id;
			else if (roll < (gravityChance + speedyChance) * scale)
				forced = SpeedyWeather.Id;
			else if (roll < (gravityChance + speedyChance + cosmicChance) * scale)
				forced = Id;
			// No band was hit, so the level keeps the weather the game gave it.
			if (forced == null) continue;
			level.currentWeather = forced.Value;
			if (forced == Id)
			{
				// Only Cosmic gets the LethalLevelLoader effect set on its level.
				var extendedLevel = PatchedContent.ExtendedLevels.FirstOrDefault(x => x.SelectableLevel == level);
				if (extendedLevel != null) extendedLevel.CurrentExtendedWeatherEffect = Extended;
			}
		}
	}
}

internal static class WeatherScrap
{
	static ConfigEntry<float> cosmicValue, cosmicAmount, gravityValue, gravityAmount, speedyValue, speedyAmount;
	static ConfigEntry<float> cosmicGold, gravityGold, speedyGold;

	public static void Bind(ConfigFile c)
	{
		cosmicValue = c.Bind("Weather", "ScrapValueMultiplier", 1.25f, $"Scrap value multiplier on {CosmicWeather.Name} days (1 = normal). Only the host's setting counts.");
		cosmicAmount = c.Bind("Weather", "ScrapAmountMultiplier", 1f, $"Scrap amount multiplier on {CosmicWeather.Name} days (1 = normal). Only the host's setting counts.");
		gravityValue = c.Bind("GravityFlip", "ScrapValueMultiplier", 1.4f, $"Scrap value multiplier on {GravityWeather.Name} days (1 = normal). Only the host's setting counts.");
		gravityAmount = c.Bind("GravityFlip", "ScrapAmountMultiplier", 1f, $"Scrap amount multiplier on {GravityWeather.Name} days (1 = normal). Only the host's setting counts.");
		speedyValue = c.Bind("Speedy", "ScrapValueMultiplier", 1.5f, $"Scrap value multiplier on {SpeedyWeather.Name} days (1 = normal). Only the host's setting counts.");
		speedyAmount = c.Bind("Speedy", "ScrapAmountMultiplier", 0.8f, $"Scrap amount multiplier on {SpeedyWeather.Name} days (1 = normal). Only the host's setting counts.");
		cosmicGold = c.Bind("Weather", "GoldChance", 0.15f, $"Chance for each piece of scrap to be gold on {CosmicWeather.Name} days (0 to 1). -1 uses GoldScrap / Chance. Every player needs the same value, as with GoldScrap / Chance.");
		gravityGold = c.Bind("GravityFlip", "GoldChance", 0.08f, $"Chance for each piece of scrap to be gold on {GravityWeather.Name} days (0 to 1). -1 uses GoldScrap / Chance. Every player needs the same value, as with GoldScrap / Chance.");
		speedyGold = c.Bind("Speedy", "GoldChance", 0.12f, $"Chance for each piece of scrap to be gold on {SpeedyWeather.Name} days (0 to 1). -1 uses GoldScrap / Chance. Every player needs the same value, as with GoldScrap / Chance.");
	}

	/// <summary>
	/// Returns false for unknown weathers and for negative settings, which the config text ties to
	/// using GoldScrap / Chance. The chance is clamped, so 1.5 gives 1 and -1 gives 0 with false.
	/// </summary>
	public static bool GoldChance(LevelWeatherType w, out float chance)
	{
		var c = CosmicWeather.Ready && w == CosmicWeather.Id ? cosmicGold :
			GravityWeather.Ready && w == GravityWeather.Id ? gravityGold :
			SpeedyWeather.Ready && w == SpeedyWeather.Id ? speedyGold : null;
		chance = c != null ? Mathf.Clamp01(c.Value) : 0f;
		return c != null && c.Value >= 0f;
	}

	// A day with none of its own values keeps whatever the moon set.
	public static bool For(LevelWeatherType w, out float value, out float amount)
	{
		// The defaults of 1 mean that a false result still leaves neutral multipliers.
		value = amount = 1f;
		if (CosmicWeather.Ready && w == CosmicWeather.Id) { value = cosmicValue.Value; amount = cosmicAmount.Value; }
		else if (GravityWeather.Ready && w == GravityWeather.Id) { value = gravityValue.Value; amount = gravityAmount.Value; }
		else if (SpeedyWeather.Ready && w == SpeedyWeather.Id) { value = speedyValue.Value; amount = speedyAmount.Value; }
		else return false;
		// Negative settings are floored to 0, so a multiplier never flips sign.
		value = Mathf.Max(0f, value);
		amount = Mathf.Max(0f, amount);
		return true;
	}

	[HarmonyPatch]
	static class Patch
	{
		// Scales the round's scrap multipliers for the spawn and puts them
		// back when the spawn is over.
		[HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel"), HarmonyPrefix]
		static void Before(RoundManager __instance, out float[] __state)
		{
			// A null state tells the finalizer that nothing was changed and nothing needs
			// restoring.
			__state = null;
			var level = __instance.currentLevel;
			if (level == null || !For(level.currentWeather, out float value, out float amount)) return;
			// The originals are saved before scaling. For example, a value multiplier of 1.0 on a
			// Cosmic day becomes 1.25 and is set back to 1.0 afterwards.
			__state = new[] { __instance.scrapValueMultiplier, __instance.scrapAmountMultiplier };
			__instance.scrapValueMultiplier *= value;
			__instance.scrapAmountMultiplier *= amount;
			CosmicPlugin.Log.LogInfo($"scrap for {CosmicWeather.WeatherName(ref level.currentWeather)}: value x{value} ({__state[0]} -> {__instance.scrapValueMultiplier}), amount x{amount} ({__state[1]} -> {__instance.scrapAmountMultiplier})");
		}

		/// <summary>
		/// Harmony finalizers also run when the original throws, so the multipliers are restored
		/// even after a failed spawn.
		/// </summary>
		[HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel"), HarmonyFinalizer]
		static void After(RoundManager __instance, float[] __state)
		{
			if (__state == null) return;
			__instance.scrapValueMultiplier = __state[0];
			__instance.scrapAmountMultiplier = __state[1];
		}
	}
}

[HarmonyPatch]
static class CosmicPatches
{
	[HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
	static void AfterStart() { CosmicWeather.Install(); }

	[HarmonyPatch(typeof(StartOfRound), "SetPlanetsWeather"), HarmonyPostfix]
	static void AfterWeather(StartOfRound __instance)
	{
		// Covers the case where the attempt made at Start did not succeed.
		if (!CosmicWeather.Ready) CosmicWeather.Install();
		CosmicWeather.Roll(__instance);
	}

	// The game turns the weather into text with the enum's ToString, which
	// knows nothing of the added weathers, so that call is swapped for
	// WeatherName.
	[HarmonyPatch(typeof(StartOfRound), "SetMapScreenInfoToCurrentLevel"), HarmonyTranspiler]
	static IEnumerable<CodeInstruction> ScreenName(IEnumerable<CodeInstruction> code) => SwapToString(code);

	[HarmonyPatch(typeof(Terminal), "TextPostProcess"), HarmonyTranspiler]
	static IEnumerable<CodeInstruction> TerminalName(IEnumerable<CodeInstruction> code) => SwapToString(code);

	static IEnumerable<CodeInstruction> SwapToString(IEnumerable<CodeInstruction> code)
	{
		var weatherName = AccessTools.Method(typeof(CosmicWeather), nameof(CosmicWeather.WeatherName));
		var list = code.ToList();
		// The constrained prefix followed by a ToString callvirt is the pattern that is swapped.
		// Turning it into a static call on the same address needs no other stack change.
		for (int i = 0; i < list.Count - 1; i++)
			if (list[i].opcode == OpCodes.Constrained && (Type)list[i].operand == typeof(LevelWeatherType)
				&& list[i + 1].opcode == OpCodes.Callvirt && ((MethodInfo)list[i + 1].operand).Name == "ToString")
			{
				// Labels move from the prefix to the new call, so jumps that targeted the prefix
				// still land on this sequence.
				var labels = list[i].labels;
				list[i] = new CodeInstruction(OpCodes.Nop);
				list[i + 1] = new CodeInstruction(OpCodes.Call, weatherName) { labels = labels };
			}
		return list;
	}

	// The local player takes no damage while the window after a clone hit lasts.
	[HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPrefix]
	static bool AllowDamage(PlayerControllerB __instance)
	{
		// Returning false skips DamagePlayer entirely, and only for the local player while the
		// window is open.
		if (Time.time < CosmicController.InvulnerableUntil && __instance == GameNetworkManager.Instance.localPlayerController) return false;
		return true;
	}

	// The LLL terminal screen titles the level itself.
	[HarmonyPatch]
	static class LllTerminalName
	{
		/// <summary>
		/// The method is found by name when the patch is applied.
		/// </summary>
		static MethodBase TargetMethod() =>
			AccessTools.Method("LethalLevelLoader.TerminalManager:GetWeatherConditions");
		/// <summary>
		/// For any other weather, LethalLevelLoader's own text is left unchanged.
		/// </summary>
		static void Postfix(ExtendedLevel extendedLevel, ref string __result)
		{
			if (CosmicWeather.Ready && extendedLevel.SelectableLevel.currentWeather == CosmicWeather.Id) __result = "(Cosmic)";
			else if (GravityWeather.Ready && extendedLevel.SelectableLevel.currentWeather == GravityWeather.Id) __result = "(Gravity)";
			else if (SpeedyWeather.Ready && extendedLevel.SelectableLevel.currentWeather == SpeedyWeather.Id) __result = "(Speedy)";
		}
	}
}

// Where a body has been. Fixed size, overwritten in a ring, so following
// costs nothing: no allocation per frame or per body, bounded memory.
internal sealed class PoseRecorder
{
	/// <summary>
	/// frames is the length of the ring, and bones is the number of bones stored for each frame.
	/// </summary>
	readonly int frames, bones;
	readonly Vector3[] rootP;
	readonly Quaternion[] rootR;
	readonly Vector3[] boneP;
	readonly Quaternion[] boneR;
	/// <summary>
	/// index is the next slot to write, and wrapped becomes true once every slot has been written.
	/// </summary>
	int index;
	bool wrapped;

	public PoseRecorder(int frameCount, int boneCount)
	{
		frames = frameCount;
		bones = boneCount;
		rootP = new Vector3[frames];
		rootR = new Quaternion[frames];
		// The bone arrays are flat, with frame s's bones stored at s*bones through
		// s*bones+bones-1.
		boneP = new Vector3[frames * bones];
		boneR = new Quaternion[frames * bones];
	}

	/// <summary>
	/// src needs at least bones entries. The root is stored in world space and the bones in local
	/// space.
	/// </summary>
	public void Record(Transform root, Transform[] src)
	{
		var p = root.position;
		var q = root.rotation;
		rootP[index] = p;
		rootR[index] = q;

		int i = index * bones;
		for (int b = 0; b < bones; b++)
		{
			boneP[i + b] = src[b].localPosition;
			boneR[i + b] = src[b].localRotation;
		}
		// After the last slot, writing starts again at 0, overwriting the oldest frame.
		if (++index >= frames)
		{
			index = 0;
			wrapped = true;
		}
	}

	// The slot recorded `framesAgo` updates ago, or -1 if there is no such frame yet.
	int Slot(int framesAgo)
	{
		if (framesAgo < 0 || framesAgo >= frames) return -1;
		// Before the first wrap, only index frames exist. With frames 100 and index 3, framesAgo 0
		// gives slot 2 and framesAgo 3 gives -1; once wrapped, framesAgo 5 gives -3+100 = 97.
		if (!wrapped && index <= framesAgo) return -1;
		int s = index - (framesAgo + 1);
		return s >= 0 ? s : s + frames;
	}

	public bool ReadRoot(int framesAgo, out Vector3 p, out Quaternion r)
	{
		int s = Slot(framesAgo);
		if (s < 0)
		{
			p = default;
			// A failed read still returns a valid rotation.
			r = Quaternion.identity;
			return false;
		}
		p = rootP[s];
		r = rootR[s];
		return true;
	}

	/// <summary>
	/// dst needs bones entries in the same order as at recording. When the frame does not exist
	/// yet, the bones are left as they are.
	/// </summary>
	public void ApplyBones(int framesAgo, Transform[] dst)
	{
		int s = Slot(framesAgo);
		if (s < 0) return;
		int i = s * bones;
		for (int b = 0; b < bones; b++)
			dst[b].SetLocalPositionAndRotation(boneP[i + b], boneR[i + b]);
	}
}
