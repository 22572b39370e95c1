/*
 * Checks the Distraction Grenade. Once armed on the host, it goes off after its fuse and makes
 * enemies and players in range dance its DanceVariant dance, without harm. It leaves confetti that
 * is cleared, along with every pose, after Duration. DanceOf reads DanceDriver's private danceId
 * field by reflection.
 */
using System.Reflection;
using DistractionGrenade;
using UnityEngine;
using Xunit;

public class GrenadeTests
{
    internal static int DanceOf(Component body) => (int)typeof(DanceDriver).GetField("danceId", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(body.GetComponentInChildren<DanceDriver>());

    /// <summary>
    /// One step lets the spawned item set itself up before ToggleItem arms it for view 1.
    /// </summary>
    static GameObject Arm(Vector3 at)
    {
        GameObject g = StandInGame.SpawnItem("Distraction Grenade", at);
        EngineLoop.Step();
        g.GetComponent<ItemToggle>().ToggleItem(true, 1);
        return g;
    }

    // Job 2: the armed grenade goes off after its fuse; enemy and player within Radius dance with its dance, then are put back.
    [Fact]
    public void GrenadeMakesNearbyEnemyAndPlayerDance()
    {
        Start.Plugin();
        // "Far" at 20 units is meant to stay out of range; "Near" at 2 units is meant to be
        // caught.
        Enemy near = StandInGame.SpawnEnemy("Near", new Vector3(2f, 0f, 0f)), far = StandInGame.SpawnEnemy("Far", new Vector3(20f, 0f, 0f));
        PlayerAvatar me = PlayerAvatar.instance;
        Transform arm = near.EnemyParent.transform.Find("Visual/Hips/Spine/Arm L"), pArm = me.transform.Find("Player Visuals/ANIM BODY/ANIM ARM L");
        Quaternion rest = arm.localRotation, pRest = pArm.localRotation;
        GameObject g = Arm(new Vector3(1f, 0.2f, 0f));
        int dance = g.GetComponent<DanceVariant>().DanceId;
        EngineLoop.Run(3.2f);
        // A destroyed Unity object compares equal to null, so this shows the grenade is gone.
        Assert.True(g == null);
        Assert.Equal(dance, DanceOf(near.EnemyParent));
        Assert.Equal(dance, DanceOf(me.playerAvatarVisuals));
        Assert.NotEqual(rest, arm.localRotation);
        Assert.NotEqual(pRest, pArm.localRotation);
        Assert.Null(far.EnemyParent.GetComponentInChildren<DanceDriver>());
        // A dancing player has input turned off.
        Assert.True(PlayerController.instance.InputDisabled);
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "Distraction Confetti (pop)");
        Assert.True(near.Health.Unhurt && me.playerHealth.health == 100);
        // Once Duration has passed, the confetti is gone and both limbs are back within 0.01
        // degrees.
        EngineLoop.Run(Plugin.Duration.Value);
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "Distraction Confetti (pop)");
        Assert.Empty(EngineLoop.Exceptions);
        Assert.True(Quaternion.Angle(rest, arm.localRotation) < 0.01f && Quaternion.Angle(pRest, pArm.localRotation) < 0.01f);
    }

    // Job 2 rule: with AffectPlayers off only the enemy dances.
    [Fact]
    public void AffectPlayersOffLeavesThePlayerAlone()
    {
        Start.Plugin();
        Plugin.AffectPlayers.Value = false;
        Enemy near = StandInGame.SpawnEnemy("Near", new Vector3(2f, 0f, 0f));
        Arm(new Vector3(1f, 0.2f, 0f));
        EngineLoop.Run(3.2f);
        Assert.NotNull(near.EnemyParent.GetComponentInChildren<DanceDriver>());
        Assert.Null(PlayerAvatar.instance.GetComponentInChildren<DanceDriver>());
        Assert.False(PlayerController.instance.InputDisabled);
    }

    // Job 2 rule: only the host sets the grenade off; a client's copy waits for the host's word.
    [Fact]
    public void ClientGrenadeDoesNotGoOffByItself()
    {
        Start.Plugin();
        // Loopback as a non-master makes this instance a client.
        StandInGame.Multiplayer = true;
        Photon.Pun.PhotonNetwork.ConnectLoopback(asMaster: false);
        StandInGame.SpawnEnemy("Near", new Vector3(2f, 0f, 0f));
        GameObject g = Arm(new Vector3(1f, 0.2f, 0f));
        EngineLoop.Run(3.5f);
        // 3.5 s later, the grenade still exists with its fuse spark lit, and no one is dancing.
        Assert.True(g != null && g.transform.Find("Fuse/Spark").gameObject.activeSelf);
        Assert.Empty(Object.FindObjectsOfType<DanceDriver>());
    }
}
