/*
 * These tests cover choosing a grenade's dance. HeldGrenade spawns and grabs a Distraction Grenade
 * and returns its DanceVariant, and Key taps a key and then advances two frames. One test rerolls
 * the dance with the scramble key and watches the item name cycle, then settle. The other drives
 * the menu with typed filters, Enter and Esc, checks the AllowedDances limit, and checks that the
 * menu closes when its item or the HUD goes.
 */
using System.Collections.Generic;
using System.Linq;
using DistractionGrenade;
using TMPro;
using UnityEngine;
using Xunit;

public class DanceChoiceTests
{
    static DanceVariant HeldGrenade()
    {
        GameObject item = StandInGame.SpawnItem("Distraction Grenade", new Vector3(0f, 1f, 1f));
        EngineLoop.Run(0.2f);
        // The grab must succeed, because the scramble key in both tests acts on the held item.
        Assert.True(PlayerAvatar.instance.physGrabber.Grab(item.GetComponent<PhysGrabObject>()));
        return item.GetComponent<DanceVariant>();
    }

    static void Key(KeyCode key) { Input.Tap(key); EngineLoop.Step(); EngineLoop.Step(); }

    // Job 5: the scramble key on a held item rerolls its dance, the name skipping through dances before settling.
    [Fact]
    public void ScrambleKeyRerollsHeldItemThroughShuffle()
    {
        Start.Plugin();
        // A fixed seed makes the reroll and the shuffled names the same on every run.
        UnityEngine.Random.InitState(5);
        DanceVariant v = HeldGrenade();
        ItemAttributes attr = v.GetComponent<ItemAttributes>();
        int before = v.DanceId;
        Assert.Equal(DanceLibrary.Get(before).Name + " Grenade", attr.itemName);
        Key(Plugin.ScrambleKey.Value);
        Assert.NotEqual(before, v.DanceId);
        var shown = new HashSet<string>();
        // Sampling once per 1/60 s step for 1.5 s records about 90 names. At least three distinct
        // names shows the name passed through other dances.
        for (float t = 0; t < 1.5f; t += 1f / 60) { shown.Add(attr.itemName); EngineLoop.Step(); }
        Assert.True(shown.Count >= 3);
        Assert.False(DanceMenu.IsOpen);
        EngineLoop.Run(0.4f);
        Assert.Equal(DanceLibrary.Get(v.DanceId).Name + " Grenade", attr.itemName);
        Assert.Equal(attr.itemName, attr.cachedItemName);
    }

    // Job 6: with ChooseDance the key opens the menu; typing narrows, Enter picks; a pick outside Allowed is refused; Esc closes.
    [Fact]
    public void MenuFiltersPicksRefusesAndCloses()
    {
        Start.Plugin();
        Plugin.ChooseDance.Value = true;
        DanceVariant v = HeldGrenade();
        int robot = DanceLibrary.IndexOf("robot"), floss = DanceLibrary.IndexOf("floss");
        Key(Plugin.ScrambleKey.Value);
        Assert.True(DanceMenu.IsOpen);
        TMP_Text[] rows = Object.FindObjectsOfType<TMP_Text>().Where(t => t.transform.parent.name.StartsWith("Row ")).OrderBy(t => t.transform.parent.name).ToArray();
        Assert.Equal(4, rows.Count(r => r.text.Trim().Length > 0));
        // The typed text matches only the dance of the pair that is not current: "LOS" for floss
        // when the grenade holds robot, "obo" for robot otherwise. This way the pick is sure to
        // change the dance.
        Input.Type(v.DanceId == robot ? "LOS" : "obo");
        EngineLoop.Step();
        int want = v.DanceId == robot ? floss : robot;
        Assert.Equal("> " + DanceLibrary.Get(want).Name, rows[0].text);
        Assert.Equal("", rows[1].text);
        Input.Type("\r");
        EngineLoop.Step();
        Assert.False(DanceMenu.IsOpen);
        Assert.Equal(want, v.DanceId);
        EngineLoop.Step();
        Assert.Equal(DanceLibrary.Get(want).Name + " Grenade", v.GetComponent<ItemAttributes>().itemName);

        Plugin.AllowedDances.Value = "robot,floss";
        int other = DanceLibrary.IndexOf("disco");
        v.Choose(other);
        Assert.Equal(want, v.DanceId);
        // robot + floss - want is the other allowed dance: with want = floss, it gives robot.
        v.Choose(robot + floss - want);
        Assert.Equal(robot + floss - want, v.DanceId);

        EngineLoop.Run(0.5f);
        Key(Plugin.ScrambleKey.Value);
        Assert.True(DanceMenu.IsOpen);
        // With AllowedDances set, only its two dances get rows.
        Assert.Equal(2, rows.Count(r => r.text.Trim().Length > 0));
        Key(KeyCode.Escape);
        Assert.False(DanceMenu.IsOpen);
        Assert.Equal(robot + floss - want, v.DanceId);

        // The item goes while the menu is open (its fuse runs out): the menu closes.
        EngineLoop.Run(0.5f);
        Key(Plugin.ScrambleKey.Value);
        GameObject panel = rows[0].transform.parent.parent.gameObject;
        Assert.True(panel.activeSelf);
        Object.Destroy(v.gameObject);
        EngineLoop.Run(0.1f);
        Assert.False(panel.activeSelf);

        // The level changes under the open menu, taking the HUD and the panel on it: the menu closes.
        HeldGrenade();
        Key(Plugin.ScrambleKey.Value);
        Assert.True(DanceMenu.IsOpen);
        Object.Destroy(HUDCanvas.instance.gameObject);
        EngineLoop.Run(0.1f);
        Assert.False(DanceMenu.IsOpen);
        Assert.Empty(EngineLoop.Exceptions);
    }
}
