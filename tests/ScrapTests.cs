/*
 * Tests scrap on weather days: a weather's multipliers scale the moon's own value and amount
 * multipliers only while the level spawns scrap, and gold scrap triples value, renames and regilds
 * pieces and changes the collect sound without touching the item's prefab. Sounds are caught
 * through the AudioSource.Played event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class ScrapTests
{
    [Fact]
    public void WeatherScalesTheSpawnsMultipliersAndPutsThemBackEvenWhenItThrows()
    {
        World w = Plugin.NewWorld();
        (w.Manager.scrapValueMultiplier, w.Manager.scrapAmountMultiplier) = (2f, 1.5f); // the moon's own
        Plugin.Land(w, SpeedyWeather.Id);
        // Speedy multiplies the moon's 2 by 1.5 to get 3 and its 1.5 by 0.8 to get 1.2; ten pieces
        // become 12 and the lung prop's 80 becomes 240.
        Assert.True(Plugin.Logged("scrap for Speedy: value x1.5 (2 -> 3), amount x0.8 (1.5 -> 1.2)"));
        Assert.Equal(12, Plugin.Pieces().Length); // 10 x 1.5 x 0.8
        Assert.Equal(240, Plugin.Pieces().OfType<LungProp>().Single().scrapValue); // 80 x 2 x 1.5
        Assert.Equal((2f, 1.5f), (w.Manager.scrapValueMultiplier, w.Manager.scrapAmountMultiplier));

        // An item without a prefab makes the spawn throw half-way.
        w.Manager.spawnableScrap.Add(new Item { itemName = "Broken", isScrap = true });
        // The item without a prefab makes the spawn throw after the multipliers were changed, yet
        // they are still restored.
        Assert.Throws<ArgumentException>(() => w.Manager.SpawnScrapInLevel());
        Assert.Equal((2f, 1.5f), (w.Manager.scrapValueMultiplier, w.Manager.scrapAmountMultiplier));
    }

    [Fact]
    public void GoldScrapIsWorthMoreOnceDressedInGoldAndSoundsGold()
    {
        var sounds = new List<string>();
        Action<AudioSource, AudioClip> heard = (s, c) => sounds.Add(c.name);
        AudioSource.Played += heard;
        try
        {
            // The day's plain values, and the plain collect sound.
            World w = Plugin.NewWorld();
            GoldScrap.Enabled.Value = false;
            Plugin.Land(w, CosmicWeather.Id);
            // With gold off, this world's values are recorded by network id as the plain baseline.
            var plain = Plugin.Pieces().ToDictionary(g => g.NetworkObjectId, g => g.scrapValue);
            GrabbableObject cup = Plugin.Pieces().First(g => g.itemProperties.itemName == "Cup");
            w.Hud.itemsToBeDisplayed.Add(cup);
            w.Hud.DisplayNewScrapFound();
            Assert.Equal(new[] { "CollectScrapSmall" }, sounds);

            // The same day with every piece gold on Cosmic days.
            w = Plugin.NewWorld();
            // A GoldChance of 1 makes every eligible piece gold; LungProp stays plain in value and
            // name.
            Plugin.Settings.Single(s => s.Section == "Weather" && s.Key == "GoldChance").Value = 1f;
            Plugin.Land(w, CosmicWeather.Id);
            GrabbableObject[] pieces = Plugin.Pieces();
            // The value sync sets each value again; a second sync changes nothing.
            w.Manager.SyncScrapValuesClientRpc(pieces.Select(g => new Unity.Netcode.NetworkObjectReference(g.NetworkObject)).ToArray(),
                pieces.Select(g => g.scrapValue).ToArray());
            foreach (GrabbableObject g in pieces)
            {
                string name = g.itemProperties.itemName, header = g.GetComponentInChildren<ScanNodeProperties>().headerText;
                string[] mats = g.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name).ToArray();
                if (g is LungProp)
                {
                    Assert.False(GoldScrap.IsGold(g));
                    Assert.Equal((plain[g.NetworkObjectId], name), (g.scrapValue, header));
                    continue;
                }
                Assert.True(GoldScrap.IsGold(g));
                // A gold piece is worth three times its plain value, and its scan header gets the
                // Gold prefix.
                Assert.Equal((plain[g.NetworkObjectId] * 3, "Gold " + name), (g.scrapValue, header));
                Assert.True(Plugin.Logged($"gold {name}, value {g.scrapValue}"));
                Assert.All(mats, m => Assert.True(m == "Gold" || m.EndsWith(" (gold)"), m));
                // The gold materials are on the instance only; the prefab's shared materials carry
                // no gold.
                Assert.DoesNotContain(g.itemProperties.spawnPrefab.GetComponent<MeshRenderer>().sharedMaterials, m => m.name.ToLower().Contains("gold"));
            }

            sounds.Clear();
            w.Hud.itemsToBeDisplayed.Add(pieces.First(g => g.itemProperties.itemName == "Cup"));
            w.Hud.DisplayNewScrapFound();
            // A gold piece in the found list replaces the plain collect sound with GoldCollect.
            Assert.Equal(new[] { "GoldCollect" }, sounds);
            Assert.True(Plugin.Logged("gold collect sound for Cup"));
        }
        finally
        {
            // Unsubscribing in finally stops the handler from collecting sounds in later tests,
            // even when an assert fails.
            AudioSource.Played -= heard;
        }
    }
}
