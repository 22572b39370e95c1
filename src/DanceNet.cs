/*
 * Carries dance start and stop commands to every client as Photon events, or applies them directly
 * when the game is not a connected multiplayer session. Broadcast settles the start time and dance
 * id on the sender, so every receiver gets the same values. Receivers, the sender included, unpack
 * the payload and run Apply or ApplyStop. In those, only the master client or singleplayer changes
 * enemy stun or freeze state, while every client starts or stops DanceDriver on the enemy's visual
 * root and on player avatars, and the local player also gets DanceCamera. Init must run before any
 * event can be received.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace DistractionGrenade;

internal static class DanceNet
{
    private const byte EventCode = 183;
    private const byte StopEventCode = 184;

    // Dance flags, tail of the event. Missing values fall back to the defaults.
    public const int FlagSoft = 1;   // short stun, no paralysis
    public const int FlagSilent = 2; // no sound

    /// <summary>
    /// Guards Init so OnEvent is subscribed at most once, however often Init is called.
    /// </summary>
    private static bool hooked;

    public static void Init()
    {
        if (hooked) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        hooked = true;
    }

    /// <summary>
    /// Connected clients share PhotonNetwork.Time, so a start stamp carried in an event marks the
    /// same moment on each of them; offline this falls back to Unity's local clock.
    /// </summary>
    public static double Now => PhotonNetwork.IsConnected ? PhotonNetwork.Time : Time.timeAsDouble;

    public static void Broadcast(float duration, int[] enemyIndices, int[] playerViewIds,
        int danceId = -1, int flags = 0, double start = -1)
    {
        // A negative start means "now" on the sender, fixed before sending so late receivers keep
        // the original moment.
        if (start < 0) start = Now;
        // The random dance is picked once here, on the sender, so all receivers play the same id.
        if (danceId < 0) danceId = DanceLibrary.PickRandom();
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.IsConnected)
        {
            // The field order must match the indices OnEvent reads: duration, start, enemies,
            // players, danceId, flags.
            object[] data = { duration, start, enemyIndices, playerViewIds, danceId, flags };
            // ReceiverGroup.All includes the sender, so the sender applies the dance through its
            // own OnEvent; the return keeps it from applying a second time.
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            PhotonNetwork.RaiseEvent(EventCode, data, options, SendOptions.SendReliable);
            return;
        }
        Apply(duration, start, enemyIndices, playerViewIds, danceId, flags);
    }

    public static void BroadcastStop(int[] enemyIndices, int[] playerViewIds)
    {
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.IsConnected)
        {
            object[] data = { enemyIndices, playerViewIds };
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            PhotonNetwork.RaiseEvent(StopEventCode, data, options, SendOptions.SendReliable);
            return;
        }
        ApplyStop(enemyIndices, playerViewIds);
    }

    private static void ApplyStop(int[] enemyIndices, int[] playerViewIds)
    {
        foreach (int index in enemyIndices)
        {
            Enemy enemy = SemiFunc.EnemyGetFromIndex(index);
            if (enemy == null) continue;
            DanceDriver driver = FindVisualRoot(enemy).GetComponent<DanceDriver>();
            if (driver != null) driver.Stop();
            // Only the authoritative side cuts a running stun down to 0.05 s so it ends almost at
            // once; a timer already at 0.05 or below is left alone rather than lengthened.
            if (SemiFunc.IsMasterClientOrSingleplayer() && enemy.HasStateStunned
                && enemy.StateStunned != null && enemy.StateStunned.stunTimer > 0.05f)
                enemy.StateStunned.stunTimer = 0.05f;
            // The freeze timer is cleared on every client, not only the master.
            enemy.FreezeTimer = 0f;
        }
        foreach (int id in playerViewIds)
        {
            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            if (avatar == null) continue;
            var target = avatar.playerAvatarVisuals != null
                ? avatar.playerAvatarVisuals.gameObject
                : avatar.gameObject;
            DanceDriver driver = target.GetComponent<DanceDriver>();
            if (driver != null) driver.Stop();
            // The camera only runs for the local player, so only that avatar stops it.
            if (avatar.isLocal) DanceCamera.Stop();
        }
    }

    private static void OnEvent(EventData data)
    {
        if (data.Code == StopEventCode)
        {
            // Payloads that aren't an object array of at least two entries are dropped; the casts
            // run inside try, so wrong element types are logged instead of thrown out of the event
            // handler.
            if (data.CustomData is not object[] parts || parts.Length < 2) return;
            try
            {
                ApplyStop((int[])parts[0], (int[])parts[1]);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Bad dance stop event: {ex}");
            }
            return;
        }
        if (data.Code != EventCode) return;
        // At least four values are required; the fifth and sixth are optional and default to -1
        // and 0 when missing.
        if (data.CustomData is not object[] values || values.Length < 4) return;
        try
        {
            Apply((float)values[0], (double)values[1], (int[])values[2], (int[])values[3],
                values.Length > 4 ? (int)values[4] : -1,
                values.Length > 5 ? (int)values[5] : 0);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Bad dance event: {ex}");
        }
    }

    private static void Apply(float duration, double start, int[] enemyIndices, int[] playerViewIds, int danceId, int flags)
    {
        DanceLibrary.Prefetch(danceId);
        bool masterLogic = SemiFunc.IsMasterClientOrSingleplayer();
        bool soft = (flags & FlagSoft) != 0;
        bool silent = (flags & FlagSilent) != 0;
        // Soft caps the stun, not the dance: with duration 5 the enemy is held 1.5 s while the
        // dance still runs 5 s.
        float stunDuration = soft ? Mathf.Min(duration, 1.5f) : duration;

        foreach (int index in enemyIndices)
        {
            Enemy enemy = SemiFunc.EnemyGetFromIndex(index);
            if (enemy == null) continue;
            // Enemy state is changed only on the master or in singleplayer; other clients just
            // show the dance.
            if (masterLogic) HoldEnemy(enemy, stunDuration);
            Transform visual = FindVisualRoot(enemy);
            DanceDriver.Begin(visual.gameObject, duration, start, enemy, null, danceId, silent);
        }

        foreach (int id in playerViewIds)
        {
            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            if (avatar == null) continue;
            if (avatar.isLocal && PlayerController.instance != null)
            {
                // A soft dance leaves the local player's input, speed and grabbing alone, though
                // the camera still runs.
                if (!soft)
                {
                    PlayerController.instance.InputDisable(duration);
                    PlayerController.instance.OverrideSpeed(0f, duration, -1f);
                    if (avatar.physGrabber != null) avatar.physGrabber.OverrideGrabDisable(duration);
                }
                DanceCamera.Begin(duration, start, danceId);
            }
            // The dance plays on the avatar's visuals object when there is one, else on the avatar
            // itself.
            var target = avatar.playerAvatarVisuals != null
                ? avatar.playerAvatarVisuals.gameObject
                : avatar.gameObject;
            DanceDriver.Begin(target, duration, start, null, avatar, danceId, silent);
        }
    }

    /// <summary>
    /// Chooses the transform to animate: a named override if it resolves, otherwise the node that
    /// holds nearly all of the enemy's visible meshes.
    /// </summary>
    private static Transform FindVisualRoot(Enemy enemy)
    {
        // The enemy parent is preferred as the search root; without it the scene root of the enemy
        // is used.
        Transform root = enemy.EnemyParent != null ? enemy.EnemyParent.transform : enemy.transform.root;
        Transform body = enemy.HasRigidbody && enemy.Rigidbody != null ? enemy.Rigidbody.transform : null;
        EnemyOverrides.Override ov = EnemyOverrides.For(enemy);
        if (ov != null && ov.Root != null)
        {
            Transform chosen = EnemyOverrides.FindNamed(root, ov.Root);
            if (chosen != null) return chosen;
            Plugin.Log.LogWarning($"[Dance] Override root \"{ov.Root}\" not found on {EnemyOverrides.Key(enemy)}, using auto-detection.");
        }

        var counts = new System.Collections.Generic.Dictionary<Transform, int>();
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled) continue;
            // Only enabled skinned or plain mesh renderers are counted; particles and other
            // renderers are ignored.
            if (renderer is not SkinnedMeshRenderer && renderer is not MeshRenderer) continue;
            // Each renderer adds one to itself and to every ancestor up to root, so counts[node]
            // is the number of meshes at or below that node.
            for (Transform node = renderer.transform; node != null; node = node.parent)
            {
                counts.TryGetValue(node, out int prev);
                counts[node] = prev + 1;
                if (node == root) break;
            }
        }

        // No mesh at all: move the collider, or the enemy slides away with it.
        if (!counts.TryGetValue(root, out int total) || total == 0)
            return body != null ? body : root;

        // Start at the enemy root and descend only while one child holds nearly all
        // meshes. Counting every renderer underneath would pick the limb that has the
        // most meshes, not the one that is actually carrying the model.
        Transform best = root;
        // Descent stops at the rigidbody's transform, or at any node below root that has an
        // Animator or Animation; root itself may always be descended from.
        while (best != body && (best == root || (best.GetComponent<Animator>() == null
               && best.GetComponent<Animation>() == null)))
        {
            Transform winner = null;
            int top = 0;
            foreach (Transform child in best)
            {
                if (counts.TryGetValue(child, out int n) && n > top) { top = n; winner = child; }
            }
            // A child wins only with at least 75% of its parent's meshes: with 10 under the
            // parent, a child with 8 (32 ≥ 30) is taken, one with 7 (28 < 30) ends the search.
            if (winner == null || top * 4 < counts[best] * 3) break;
            best = winner;
        }
        return best;
    }

    /// <summary>
    /// Uses the enemy's stunned state when it has one; otherwise it freezes the enemy and halts its
    /// nav agent for the same time.
    /// </summary>
    private static void HoldEnemy(Enemy enemy, float duration)
    {
        if (enemy.HasStateStunned && enemy.StateStunned != null)
        {
            enemy.StateStunned.Set(duration);
            return;
        }
        enemy.Freeze(duration);
        if (enemy.HasNavMeshAgent && enemy.NavMeshAgent != null)
        {
            enemy.NavMeshAgent.Stop(duration);
        }
    }
}
