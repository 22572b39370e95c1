using DistractionGrenade;
using UnityEngine;
using Xunit;

public class DanceCameraTests
{
    // Job 10: the local player's dance moves the view behind and above the avatar, looking at it; it returns when the window ends or on a stop.
    [Fact]
    public void LocalDanceWatchesAvatarThenReturns()
    {
        Start.Plugin();
        PlayerAvatar me = PlayerAvatar.instance;
        me.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        EngineLoop.Step();
        Transform cam = Camera.main.transform;
        Vector3 firstPerson = cam.position;
        Quaternion look = cam.rotation;
        foreach (bool stop in new[] { false, true })
        {
            DanceNet.Broadcast(2f, new int[0], new[] { me.photonView.ViewID }, 0);
            EngineLoop.Run(1f);
            Vector3 chest = me.transform.position + Vector3.up * 1.1f, eye = cam.position;
            Assert.True(eye.x < -1.5f && eye.y > chest.y + 0.5f && Mathf.Abs(eye.z) < 0.01f);
            Assert.True(Vector3.Dot(cam.forward, (chest - eye).normalized) > 0.999f);
            if (stop) DanceNet.BroadcastStop(new int[0], new[] { me.photonView.ViewID });
            else EngineLoop.Run(1.1f);
            EngineLoop.Step();
            Assert.Equal(firstPerson, cam.position);
            Assert.Equal(look, cam.rotation);
        }
    }
}
