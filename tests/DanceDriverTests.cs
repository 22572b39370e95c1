/*
 * Checks that a DanceDriver poses enemy and player rigs from a DanceClip and then puts them back
 * exactly as they were. Aim works out, from the clip's own frames, which way the clip wants a limb
 * to point at a given dance time. AssertAims compares a rig's real bone-to-bone direction with
 * that value to within 2 degrees. Each test boots the plug-in with Start.Plugin, spawns a body,
 * starts a dance with DanceNet.Broadcast and advances time with EngineLoop. It then checks the
 * pose, the physics and stun state, and the restored transforms.
 */
using System.Linq;
using DistractionGrenade;
using UnityEngine;
using Xunit;

public class DanceDriverTests
{
    /// <summary>
    /// Reads three consecutive channels from ch at time t, looping and interpolating linearly
    /// between neighbouring frames. For example, with Loop 2, FrameCount 55 and t 3, the phase is
    /// 0.5 and f is 27.5, so the result lies halfway between frames 27 and 28.
    /// </summary>
    static Vector3 Aim(int dance, double t, int ch)
    {
        DanceClip c = DanceLibrary.Get(dance);
        // t % Loop wraps the time into one loop, dividing gives a 0..1 phase, and multiplying by
        // FrameCount gives a fractional frame.
        float f = (float)((t % c.Loop) / c.Loop) * c.FrameCount;
        // The modulo keeps f0 a valid frame even if rounding makes f reach FrameCount exactly.
        int f0 = (int)f % c.FrameCount;
        Vector3 v = default;
        // Vector3's indexer maps 0..2 to x, y and z, which are filled from channels ch..ch+2. The
        // last frame blends towards frame 0, so the loop closes without a jump.
        for (int i = 0; i < 3; i++) v[i] = Mathf.Lerp(c.Ch(f0, ch + i), c.Ch((f0 + 1) % c.FrameCount, ch + i), f - (int)f);
        return v;
    }

    /// <summary>
    /// This always samples dance 0, so it is only meaningful when dance 0 is the one playing. The
    /// failure message names the from bone.
    /// </summary>
    static void AssertAims(Transform root, string from, string to, int ch, double t) =>
        Assert.True(Vector3.Angle(root.Find(to).position - root.Find(from).position, Aim(0, t, ch)) < 2f, from);

    // Job 8: named and bind-pose rigs dance through the clip, frozen, disarmed and stunned, and are given back whole at the end or on a stop.
    [Theory]
    [InlineData(false, "Arm L", "Arm R", "Leg L", "Leg R", "Hips")]
    [InlineData(true, "Bone 4", "Bone 7", "Bone 10", "Bone 13", "Bone 0")]
    public void EnemyDancesThroughTheClipAndIsGivenBack(bool skinned, params string[] parts)
    {
        Start.Plugin();
        Enemy e = StandInGame.SpawnEnemy("Hunter", new Vector3(2f, 0f, 0f), skinned);
        EngineLoop.Step();
        Transform root = e.EnemyParent.transform;
        Rigidbody rb = e.Rigidbody.rb;
        HurtCollider hurt = root.GetComponentInChildren<HurtCollider>(true);
        // Records the rest pose of every transform, inactive ones included, before the dance
        // starts, so that GivenBack can demand a full restore.
        var rest = root.GetComponentsInChildren<Transform>(true).ToDictionary(t => t, t => (t.localPosition, t.localRotation));
        int[] me = { SemiFunc.EnemyGetIndex(e) }, none = { };
        // Taken before the broadcast so that Now - start gives the elapsed dance time that Aim
        // needs.
        double start = DanceNet.Now;
        DanceNet.Broadcast(4f, me, none, 0, DanceNet.FlagSoft);
        // At 3.2 s of the 4 s dance, the dance is still running.
        EngineLoop.Run(3.2f);
        // Only active transforms named in parts are checked, and each must have turned more than 1
        // degree from rest.
        foreach (Transform n in root.GetComponentsInChildren<Transform>().Where(t => parts.Contains(t.name)))
            Assert.True(Quaternion.Angle(rest[n].localRotation, n.localRotation) > 1f, n.name);
        if (skinned)
        {
            Transform arm = root.Find("Visual/Armature");
            double t = DanceNet.Now - start;
            // Each limb chain is checked from its root to a bone two links further down, against
            // channel offsets 0, 4, 8 and 12 in turn.
            AssertAims(arm, "Bone 0/Bone 1/Bone 2/Bone 4", "Bone 0/Bone 1/Bone 2/Bone 4/Bone 5/Bone 6", 0, t);
            AssertAims(arm, "Bone 0/Bone 1/Bone 2/Bone 7", "Bone 0/Bone 1/Bone 2/Bone 7/Bone 8/Bone 9", 4, t);
            AssertAims(arm, "Bone 0/Bone 10", "Bone 0/Bone 10/Bone 11/Bone 12", 8, t);
            AssertAims(arm, "Bone 0/Bone 13", "Bone 0/Bone 13/Bone 14/Bone 15", 12, t);
        }
        // While dancing, the rigidbody is kinematic, the hurt collider's playerLogic is off, and
        // the stun still has more than 0.5 s left.
        Assert.True(rb.isKinematic && !hurt.playerLogic && e.StateStunned.stunTimer > 0.5f);

        // After one step, no DanceDriver may remain, physics and hurting must be back on, and
        // every transform must be within 1e-4 in position and 0.01 degrees in rotation of its rest
        // pose.
        void GivenBack()
        {
            EngineLoop.Step();
            Assert.Null(root.GetComponentInChildren<DanceDriver>());
            Assert.True(!rb.isKinematic && hurt.playerLogic);
            foreach (var kv in rest)
                Assert.True(Vector3.Distance(kv.Key.localPosition, kv.Value.localPosition) < 1e-4f
                    && Quaternion.Angle(kv.Key.localRotation, kv.Value.localRotation) < 0.01f, kv.Key.name);
        }
        // 3.2 + 0.9 = 4.1 s, which is past the 4 s duration, so this dance ends by itself.
        EngineLoop.Run(0.9f);
        GivenBack();
        // The second dance is sent without FlagSoft and is cut short by BroadcastStop after 1 s.
        DanceNet.Broadcast(4f, me, none, 0);
        EngineLoop.Run(1f);
        DanceNet.BroadcastStop(me, none);
        // This is checked before any step, so the stop must clear the stun timer at once.
        Assert.True(e.StateStunned.stunTimer <= 0.05f);
        GivenBack();
    }

    // Job 8, EnemyOverrides: Bowtie's "wing 1"/"wing 2" are forced to the left/right arm even when placed on the other side.
    [Fact]
    public void BowtieWingsAreForcedToArms()
    {
        Start.Plugin();
        Enemy e = StandInGame.SpawnEnemy("Bowtie", Vector3.zero);
        Transform spine = e.EnemyParent.transform.Find("Visual/Hips/Spine");
        // Each cube wing gets a tip child; wing 1 sits at +x and wing 2 at -x, and each tip points
        // outward along its own side.
        for (int i = 1; i <= 2; i++)
        {
            GameObject wing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wing.name = "wing " + i;
            Object.DestroyImmediate(wing.GetComponent<Collider>());
            wing.transform.SetParent(spine, false);
            wing.transform.localPosition = new Vector3(i == 1 ? 0.2f : -0.2f, 0.4f, -0.2f);
            wing.transform.localScale = Vector3.one * 0.05f;
            new GameObject("tip").transform.SetParent(wing.transform, false);
            // The tip is 6 local units out, but the 0.05 scale makes that 0.3 in world space.
            wing.transform.GetChild(0).localPosition = new Vector3(i == 1 ? 6f : -6f, 0f, 0f);
        }
        // The wings are in place for a step before the broadcast starts the dance.
        EngineLoop.Step();
        double start = DanceNet.Now;
        DanceNet.Broadcast(5f, new[] { SemiFunc.EnemyGetIndex(e) }, new int[0], 0);
        EngineLoop.Run(1f);
        // Wing 1 must follow channels 0 and wing 2 must follow channels 4, whichever side each was
        // placed on.
        AssertAims(spine, "wing 1", "wing 1/tip", 0, DanceNet.Now - start);
        AssertAims(spine, "wing 2", "wing 2/tip", 4, DanceNet.Now - start);
    }

    // Job 8, tumble: a dancer who walks on while the clip tilts them is tilted about their own middle, not the spot they started on.
    [Fact]
    public void TumbleFollowsADancerWhoMoves()
    {
        Start.Plugin();
        var frames = new float[2 * 24];
        // Both frames copy the built-in clip's first frame for channels 0–20, set channel 21 to 20
        // and leave 22–23 at zero. Because the two frames are identical, the pose stays constant,
        // so any drift in body comes from the player moving, not from the clip.
        for (int f = 0; f < 2; f++) { System.Array.Copy(DanceLibrary.Builtin.Frames, 0, frames, f * 24, 21); frames[f * 24 + 21] = 20f; }
        DanceLibrary.Clips.Add(new DanceClip { Key = "tilt", Name = "Tilt", Loop = 1f, Fps = 30, FrameCount = 2, Channels = 24, Frames = frames });
        PlayerAvatar me = PlayerAvatar.instance;
        Transform body = me.transform.Find("Player Visuals/ANIM BODY");
        // Count - 1 is the clip that was just added, and the player list holds only the local
        // avatar's view ID.
        DanceNet.Broadcast(10f, new int[0], new[] { me.photonView.ViewID }, DanceLibrary.Count - 1, DanceNet.FlagSoft | DanceNet.FlagSilent);
        EngineLoop.Run(0.5f);
        Vector3 posed = body.localPosition;
        me.transform.position += new Vector3(0f, 0f, 20f);
        EngineLoop.Run(0.5f);
        // After walking 20 units along z, the body's local position must stay within 0.01 of where
        // the pose first put it.
        Assert.True(Vector3.Distance(posed, body.localPosition) < 0.01f);
    }
}
