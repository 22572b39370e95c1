/*
 * Checks the Disco Ball: when switched on, it rises to a hover height, spins and lights its mesh,
 * plays its dance's music and makes nearby enemies and idle players dance. Switching off, an empty
 * battery or destroying the ball ends it all. Dancing looks for a DanceDriver anywhere under a
 * component.
 */
using System.Linq;
using DistractionGrenade;
using UnityEngine;
using Xunit;

public class DiscoBallTests
{
    static bool Dancing(Component c) => c.GetComponentInChildren<DanceDriver>() != null;

    // Job 3: the ball hovers, spins, glows and plays; enemies get a breather, idle players dance until they move; off, an empty battery or its loss stop all.
    [Fact]
    public void SwitchedOnBallHoversAndMakesThoseUnderItDance()
    {
        Start.Plugin();
        // Timeline with both set to 2: on at 0, both dancing by 1.5 s, the enemy resting at 3.5 s,
        // and the enemy dancing again by 5 s.
        Plugin.Duration.Value = 2f;
        Plugin.BallEnemyBreatherSeconds.Value = 2f;
        GameObject ball = StandInGame.SpawnItem("Disco Ball", new Vector3(1f, 0.3f, 0f));
        Enemy enemy = StandInGame.SpawnEnemy("Hunter", new Vector3(3f, 0f, 0f));
        PlayerAvatar me = PlayerAvatar.instance;
        var rest = me.GetComponentsInChildren<Transform>().ToDictionary(t => t, t => (t.localPosition, t.localRotation));
        EngineLoop.Step();
        var toggle = ball.GetComponent<ItemToggle>();
        var battery = ball.GetComponent<ItemBattery>();
        Transform mesh = ball.transform.Find("Disco Mesh");
        toggle.ToggleItem(true, me.photonView.ViewID);
        EngineLoop.Run(1.5f);
        Assert.True(Dancing(enemy.EnemyParent) && Dancing(me));
        EngineLoop.Run(2f);
        Assert.False(Dancing(enemy.EnemyParent));
        // Spawned at y 0.3, the ball settles at a hover height of 1.6.
        Assert.Equal(1.6f, ball.transform.position.y, 0.02f);
        Quaternion spin = mesh.localRotation;
        EngineLoop.Run(1.5f);
        Assert.True(Dancing(enemy.EnemyParent));
        Assert.Equal(1.6f, ball.transform.position.y, 0.02f);
        // The mesh turns about 105 degrees over the 1.5 s.
        Assert.Equal(105f, Quaternion.Angle(spin, mesh.localRotation), 2f);
        Assert.Equal(1.5f, ball.transform.Find("Disco Glow").GetComponent<Light>().intensity, 0.01f);
        Assert.Equal(Color.white * 1.8f, mesh.GetComponent<Renderer>().material.GetColor("_EmissionColor"));
        AudioSource music = ball.transform.Find("Disco Music").GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        Assert.Same(DanceLibrary.Get(ball.GetComponent<DanceVariant>().DanceId).Music, music.clip);

        // Holding W for 0.5 s ends the player's dance. The player is still out 2.5 s after release
        // but dancing again a second later.
        Input.Press(KeyCode.W);
        EngineLoop.Run(0.5f);
        Input.Release(KeyCode.W);
        EngineLoop.Step();
        Assert.False(Dancing(me));
        EngineLoop.Run(2.5f);
        Assert.False(Dancing(me));
        EngineLoop.Run(1f);
        Assert.True(Dancing(me));

        // One step after switching off, both dances and the music have stopped.
        toggle.ToggleItem(false, me.photonView.ViewID);
        EngineLoop.Step();
        Assert.False(Dancing(me) || Dancing(enemy.EnemyParent) || music.isPlaying);
        toggle.ToggleItem(true, me.photonView.ViewID);
        EngineLoop.Run(0.5f);
        Assert.True(Dancing(me) && Dancing(enemy.EnemyParent));
        // A battery at 0.1 runs flat within 0.5 s, which switches the toggle off.
        battery.batteryLife = 0.1f;
        EngineLoop.Run(0.5f);
        Assert.False(toggle.toggleState || Dancing(me) || Dancing(enemy.EnemyParent));

        // With InfiniteDiscoBall set, the battery rises from 50 to at least 99.9 while the ball
        // runs.
        Plugin.InfiniteDiscoBall.Value = true;
        battery.batteryLife = 50f;
        toggle.ToggleItem(true, me.photonView.ViewID);
        EngineLoop.Run(5f);
        Assert.True(toggle.toggleState && battery.batteryLife >= 99.9f && Dancing(me));
        Object.Destroy(ball);
        EngineLoop.Step();
        Assert.False(Dancing(me));
        // Every player transform except the root, which the game may move, must be back exactly at
        // rest.
        foreach (var kv in rest.Where(kv => kv.Key != me.transform))
            Assert.True(kv.Key.localPosition == kv.Value.localPosition && kv.Key.localRotation == kv.Value.localRotation, kv.Key.name);
    }

    // Job 3, music rule: a tap restarts the dance clock, and the music starts again from it.
    [Fact]
    public void MusicRestartsWithTheDanceAfterATap()
    {
        Start.Plugin();
        GameObject ball = StandInGame.SpawnItem("Disco Ball", new Vector3(1f, 0.3f, 0f));
        EngineLoop.Run(0.2f);
        // A one-minute silent clip is set after 0.2 s, so the ball plays this one.
        DanceLibrary.Get(ball.GetComponent<DanceVariant>().DanceId).Music = AudioClip.Create("Song", 44100 * 60, 1, 44100, false);
        ball.GetComponent<ItemToggle>().ToggleItem(true, 1);
        EngineLoop.Run(3f);
        ball.GetComponent<DiscoBallItem>().Kick(0.8f);
        EngineLoop.Run(1f);
        AudioSource music = ball.transform.Find("Disco Music").GetComponent<AudioSource>();
        Assert.Equal("Song", music.clip.name);
        // If the music had kept running, it would be about 4 s in; after the kick it must be
        // within 0.5 s of the start.
        Assert.InRange(music.time, 0f, 0.5f);
    }

    // Job 3, hover rule: a ceiling within reach caps the hover height below it.
    [Fact]
    public void BallStaysClearOfALowCeiling()
    {
        Start.Plugin();
        // Unity's default box is 1 unit tall, so the ceiling's underside is at y 1.5, and the ball
        // must settle at 1.1, 0.4 below it.
        new GameObject("Ceiling").AddComponent<BoxCollider>().center = new Vector3(0f, 2f, 0f);
        GameObject ball = StandInGame.SpawnItem("Disco Ball", new Vector3(0f, 0.3f, 0f));
        EngineLoop.Step();
        ball.GetComponent<ItemToggle>().ToggleItem(true, 1);
        EngineLoop.Run(4f);
        Assert.Equal(1.1f, ball.transform.position.y, 0.02f);
    }
}
