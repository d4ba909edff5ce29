// Stand-in for the game's own classes, written from the plug-in's calls: the player's HUD
// (HUDManager: the ship clock text, the UI sounds, the new-scrap display, camera shakes) and the
// ship's terminal (Terminal: its text's moon list).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public enum ScreenShakeType
{
    Small,
    Big,
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    /// <summary>
    /// The clock's text on the HUD canvas.
    /// </summary>
    public TextMeshProUGUI clockNumber;
    /// <summary>
    /// Plays the flat interface sounds.
    /// </summary>
    public AudioSource UIAudio;

    /// <summary>
    /// Scrap brought to the ship that waits to be shown, first in line first.
    /// </summary>
    public List<GrabbableObject> itemsToBeDisplayed = new List<GrabbableObject>();
    public AudioClip displayCollectedScrapSFX;
    public AudioClip displayCollectedScrapSFXSmall;

    /// <summary>
    /// Every shake this HUD has made, in order.
    /// </summary>
    public List<ScreenShakeType> shakes = new List<ScreenShakeType>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the first piece in line with the collect sound (the small one for a one-handed
    /// piece) and takes it off the line.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayNewScrapFound()
    {
        if (itemsToBeDisplayed.Count == 0)
            return;
        GrabbableObject piece = itemsToBeDisplayed[0];
        if (piece != null && piece.itemProperties != null && !piece.itemProperties.twoHanded)
            UIAudio.PlayOneShot(displayCollectedScrapSFXSmall);
        else
            UIAudio.PlayOneShot(displayCollectedScrapSFX);
        itemsToBeDisplayed.RemoveAt(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShakeCamera(ScreenShakeType shakeType)
    {
        shakes.Add(shakeType);
        Console.WriteLine("camera shake " + shakeType);
    }
}

/// <summary>
/// The ship's terminal. TextPostProcess fills the "[moonList]" mark of a page with every moon
/// and, after it, its weather in brackets when it has one.
/// </summary>
public class Terminal : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !modifiedDisplayText.Contains("[moonList]"))
            return modifiedDisplayText;
        var list = new List<string>();
        foreach (SelectableLevel level in round.levels)
        {
            string line = "* " + level.PlanetName;
            // The weather is turned into text by the enum's own ToString on the field.
            if (level.currentWeather != LevelWeatherType.None)
                line += " (" + level.currentWeather.ToString() + ")";
            list.Add(line);
        }
        return modifiedDisplayText.Replace("[moonList]", string.Join("\n", list));
    }
}
