using System.Linq;
using DistractionGrenade;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class StartTests
{
    // Job 1: the host start registers the three items in order, the grenade wearing the disco-ball look.
    [Fact]
    public void StartRegistersThreeItemsWithTheGrenadeLook()
    {
        Start.Plugin();
        Assert.Equal(new[] { "Distraction Grenade", "Disco Ball", "Disco Gun" }, Items.RegisteredItems.Select(a => a.item.itemName));
        Transform grenade = Items.RegisteredItems[0].transform, mesh = grenade.Find("Mesh");
        Assert.Same(GrenadeLook.BallMaterial, mesh.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Same(GrenadeLook.BallMesh, mesh.GetComponent<MeshFilter>().sharedMesh);
        Assert.False(grenade.Find("Fuse/Spark").gameObject.activeSelf);
        Assert.True(GrenadeLook.ConfettiTemplate != null);
        Assert.Contains("Registered \"Disco Gun\"", Start.Log);
        EngineLoop.Run(0.5f);
        Assert.All(new[] { Plugin.ShootClip, Plugin.StingClip, Plugin.ShuffleClip, Plugin.DanceClip }, c => Assert.True(c != null));
    }

    // Job 1 rule: without the vanilla grenade the other two are still built, the ball on a plain material.
    [Fact]
    public void WithoutGrenadeTheBallAndGunStillRegister()
    {
        Start.Plugin(false);
        Assert.Equal(new[] { "Disco Ball", "Disco Gun" }, Items.RegisteredItems.Select(a => a.item.itemName));
        Assert.Contains("no Distraction Grenade", Start.Log);
        Assert.Contains("the Disco Ball gets a plain one", Start.Log);
        var ball = Items.RegisteredItems[0].transform.Find("Disco Mesh").GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal("Standard", ball.shader.name);
    }
}
