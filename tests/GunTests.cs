using System.Linq;
using DistractionGrenade;
using UnityEngine;
using Xunit;

public class GunTests
{
    static ItemGun Gun(string name, out Enemy target, bool withGrenade = true)
    {
        Start.Plugin(withGrenade);
        target = StandInGame.SpawnEnemy("Target", new Vector3(0f, 0f, 4f));
        GameObject g = StandInGame.SpawnItem(name, new Vector3(0f, 1f, 1.5f));
        g.GetComponent<Rigidbody>().isKinematic = true;
        EngineLoop.Step();
        return g.GetComponent<ItemGun>();
    }

    // Job 4: a Disco Gun shot makes its target dance with the gun's dance, unhurt, and a disco ball pops into confetti at its end.
    [Fact]
    public void DiscoGunShotMakesTargetDance()
    {
        ItemGun gun = Gun("Disco Gun", out Enemy e);
        Assert.True(gun.Shoot());
        EngineLoop.Run(0.5f);
        Assert.Equal(gun.GetComponent<DanceVariant>().DanceId, GrenadeTests.DanceOf(e.EnemyParent));
        Assert.True(e.Health.Unhurt);
        DiscoBallEffect ball = Object.FindObjectsOfType<DiscoBallEffect>().Single();
        Assert.InRange(ball.transform.position.z, 3.6f, 4f);
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "Distraction Confetti (pop)");
        EngineLoop.Run(Plugin.Duration.Value);
        Assert.True(ball == null);
        Assert.Empty(EngineLoop.Exceptions);
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "Distraction Confetti (pop)");
    }

    // Job 4 rules: GunExtraShots 2 makes the tranq gun's 4 shots 6; with no confetti template the balls still go; the vanilla tranq bullet still hurts, no one dances.
    [Fact]
    public void ExtraShotsNoConfettiAndVanillaTranqUntouched()
    {
        ItemGun gun = Gun("Disco Gun", out _, withGrenade: false);
        int shots = 0;
        while (shots < 10 && gun.Shoot()) shots++;
        Assert.Equal(6, shots);
        EngineLoop.Run(Plugin.Duration.Value + 1f);
        Assert.Empty(Object.FindObjectsOfType<DiscoBallEffect>());
        Assert.Empty(EngineLoop.Exceptions);
        ItemGun tranq = Gun("Item Gun Tranq", out Enemy e);
        Assert.True(tranq.Shoot());
        EngineLoop.Run(0.5f);
        Assert.False(e.Health.Unhurt);
        Assert.Empty(Object.FindObjectsOfType<DanceDriver>());
    }

    // Job 4 rule: a shot that hits a player makes that player dance.
    [Fact]
    public void DiscoGunShotMakesPlayerDance()
    {
        ItemGun gun = Gun("Disco Gun", out Enemy e);
        PlayerAvatar p = StandInGame.SpawnPlayer(new Vector3(0f, 0f, 3f));
        Assert.True(gun.Shoot());
        EngineLoop.Run(0.5f);
        Assert.NotNull(p.playerAvatarVisuals.GetComponent<DanceDriver>());
        Assert.Null(e.EnemyParent.GetComponentInChildren<DanceDriver>());
    }

    // Job 4 look: GunStickminLook hides the vanilla renderers, draws the hull and puts the muzzle at the barrel's end.
    [Fact]
    public void StickminLookReplacesTheGun()
    {
        ItemGun gun = Gun("Disco Gun", out _);
        Assert.All(gun.transform.Find("Mesh").GetComponentsInChildren<Renderer>(true).Where(r => r.name != "Distracto Trigger"), r => Assert.False(r.enabled));
        Transform hull = gun.transform.Find("Distracto Mesh");
        Assert.True(hull.GetComponent<MeshRenderer>().enabled);
        Mesh mesh = hull.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(DistractoModel.Muzzle.z, mesh.bounds.max.z, 4);
        Assert.Equal(hull.localPosition + DistractoModel.Muzzle, gun.gunMuzzle.localPosition);
    }

    // Job 4 look, MeshBuilder: a triangle is dropped for its shape, not its size; millimetre parts keep every face.
    [Fact]
    public void MillimetrePartsKeepEveryTriangle()
    {
        static uint Tris(float size, bool sphere)
        {
            var m = new MeshBuilder();
            if (sphere) m.Sphere(Vector3.zero, size, 16, 8, new UvRect(0f, 0f, 1f, 1f));
            else m.RoundedBox(Vector3.zero, Vector3.one * 4f * size, 2f * size, 4, f => new UvRect(0f, 0f, 1f, 1f));
            return m.ToMesh("Part").GetIndexCount(0) / 3;
        }
        foreach (float size in new[] { 1f, 0.001f })
            Assert.Equal((16u * 8 * 2 - 2 * 16, 6u * 9 * 9 * 2), (Tris(size, true), Tris(size, false)));
    }
}
