/*
 * Checks multiplayer over the loopback Photon connection, whose RpcLog and EventLog record what
 * was sent. Raise sends hand-built events to everyone, so the receiving side can be tested with
 * both well-formed and malformed data.
 */
using System.Linq;
using DistractionGrenade;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class SyncTests
{
    static void Raise(byte code, params object[] data) =>
        PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);

    // Job 9: in multiplayer dances and stops travel as events and apply on receipt, item dances and ball state go by RPC, bad events are logged, a client leaves the stun to the host.
    [Fact]
    public void DancesStopsAndItemStateTravelOverPhoton()
    {
        Start.Plugin();
        StandInGame.Multiplayer = true;
        PhotonNetwork.ConnectLoopback();
        Enemy e = StandInGame.SpawnEnemy("Hunter", new Vector3(3f, 0f, 0f));
        PlayerAvatar me = PlayerAvatar.instance;
        int[] enemy = { SemiFunc.EnemyGetIndex(e) }, player = { me.photonView.ViewID };
        GameObject[] items = new[] { "Distraction Grenade", "Disco Ball", "Disco Gun" }.Select(n => StandInGame.SpawnItem(n, new Vector3(0f, 1f, 9f))).ToArray();
        EngineLoop.Step();
        foreach (GameObject item in items)
        {
            // Each item announces its dance with an AllBuffered RPC, which Photon keeps for
            // players who join later, and the id must be a valid library index.
            Assert.Contains($"{item.GetComponent<PhotonView>().ViewID}:SetDanceRPC:AllBuffered", PhotonNetwork.RpcLog);
            Assert.InRange(item.GetComponent<DanceVariant>().DanceId, 0, DanceLibrary.Count - 1);
        }
        items[1].GetComponent<ItemToggle>().ToggleItem(true, 1);
        EngineLoop.Step();
        Assert.Contains($"{items[1].GetComponent<PhotonView>().ViewID}:BallStateRPC:All", PhotonNetwork.RpcLog);
        Assert.True(items[1].GetComponent<ItemBattery>().batteryActive);

        DanceNet.Broadcast(5f, enemy, player, 1);
        EngineLoop.Step();
        // The broadcast goes out as exactly one event, with code 183.
        Assert.Equal(new byte[] { 183 }, PhotonNetwork.EventLog.Select(d => d.Code));
        Assert.True(e.EnemyParent.GetComponentInChildren<DanceDriver>() != null && me.GetComponentInChildren<DanceDriver>() != null);
        Assert.True(e.StateStunned.stunTimer > 4f && DanceCamera.Active);
        DanceNet.BroadcastStop(enemy, player);
        EngineLoop.Step();
        // The stop goes out as code 184, and once received, it removes both drivers and the dance
        // camera.
        Assert.Equal(184, PhotonNetwork.EventLog.Last().Code);
        Assert.True(e.EnemyParent.GetComponentInChildren<DanceDriver>() == null && me.GetComponentInChildren<DanceDriver>() == null);
        Assert.False(DanceCamera.Active);

        // A 183 event with a double duration and no dance index, and a 184 event with a string,
        // are both rejected with a log line and start nothing.
        Raise(183, 5.0, PhotonNetwork.Time, enemy, player);
        Raise(184, "all", player);
        EngineLoop.Step();
        Assert.Contains("Bad dance event", Start.Log);
        Assert.Contains("Bad dance stop event", Start.Log);
        Assert.Null(e.EnemyParent.GetComponentInChildren<DanceDriver>());

        // As a client, the well-formed 183 event (float, time, enemy, player, dance 1, flags 0)
        // starts the dance but leaves the stun timer at zero.
        PhotonNetwork.ConnectLoopback(asMaster: false);
        Raise(183, 5f, PhotonNetwork.Time, enemy, player, 1, 0);
        EngineLoop.Run(1f);
        Assert.NotNull(e.EnemyParent.GetComponentInChildren<DanceDriver>());
        Assert.True(e.StateStunned.stunTimer == 0f);
    }
}
