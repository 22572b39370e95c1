/*
 * Drives a character's transforms through a keyframed dance each frame after animation has run,
 * then hands the pose back. Begin attaches or reuses the component, and Setup runs a one-time
 * discovery. Bones are classified by name and then by where they sit in a skinned mesh's bind
 * pose, limb chains are traced to an end and an optional middle joint, and some legs are marked
 * planted. Each LateUpdate puts back the animator's pose, may reset to a bind or prefab rest pose,
 * samples the clip's channels, poses limbs, body and head, lifts the body to keep feet on the
 * floor and re-glues attached pieces. End, Stop or destruction restores the captured poses, hurt
 * colliders, rigidbody state and music.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DistractionGrenade
{
    // Drives the visual body of an enemy or player through a dance clip,
    // overwriting the animator's pose in LateUpdate.
    [DefaultExecutionOrder(30000)]
    public class DanceDriver : MonoBehaviour
    {
        /// <summary>
        /// The body region a bone is driven as. None marks a bone kept only so a rest-pose reset
        /// can place it.
        /// </summary>
        internal enum Part { None, ArmL, ArmR, LegL, LegR, Spine, Head }

        /// <summary>
        /// Per-node state shared by discovery and the per-frame pose. Only a limb's top bone (depth
        /// 0) gets end, joint and planted data; nested bones mostly carry their base and
        /// last-written pose.
        /// </summary>
        class Bone
        {
            public Transform t;           // the node this bone drives
            public Transform end;         // last node that carries its mesh
            public Transform endT;        // the node actually driven (end, or a child of it)
            public Vector3 endLocal;      // its position in that node's own space
            public Bone joint;            // second segment, from the three joints method
            public bool planted;          // end sits on the floor, so root turns about it
            public Transform ankleT;      // last segment node before the foot (knee bend only)
            public Transform kneeT;       // second last segment node (knee bend only)
            public bool hasBind;          // rest pose taken from the skinned mesh's bind pose
            public Vector3 bindPos;       //   rest position of the bone, in the parent's space
            public Quaternion bindRot;    //   and its orientation
            public Transform bindMeshRoot;// mesh root the original rest pose was measured under
            public Matrix4x4 bindWorld;   // the bone's bind matrix in that mesh root's space
            public Part part;
            public int depth;             // > 0: a limb, nested in another limb of the same side
            public Quaternion baseRot;    // localRotation the animator left this frame
            /// <summary>
            /// The rotation this component wrote last frame. Capture compares it with the live
            /// value to tell an animator write from a leftover of the dance.
            /// </summary>
            public Quaternion lastWritten;
            /// <summary>
            /// Position counterparts of baseRot and lastWritten, used only while hasPos is set.
            /// </summary>
            public Vector3 basePos;
            public Vector3 lastWrittenPos;
            public bool hasPos;           // position is driven as well as rotation
            public bool initialised;
        }

        /// <summary>
        /// Every driven node. After discovery it is sorted shallowest first, so a parent bone is
        /// always posed before its children. Find searches it linearly.
        /// </summary>
        readonly List<Bone> bones = new List<Bone>();
        float heldFloor = float.NaN;  // lowest foot height from the first frozen frame
        float heldLift = float.NaN;   // lift last taken while the body stood upright
        /// <summary>
        /// Debug only: each node's local position at discovery, compared later to log which nodes
        /// the dance moved.
        /// </summary>
        readonly Dictionary<Transform, Vector3> startLocalPos = new Dictionary<Transform, Vector3>();
        // The enemy's hurt colliders, kept from hurting players while it dances.
        readonly List<KeyValuePair<HurtCollider, bool>> disarmed = new List<KeyValuePair<HurtCollider, bool>>();
        /// <summary>
        /// Elapsed time of the last stun or freeze renewal; -1 lets the first frame renew at once.
        /// </summary>
        double lastHold = -1;
        /// <summary>
        /// Each flag limits its debug dump to a single log for this component.
        /// </summary>
        bool reportedPlanted;
        bool reportedMovers;
        /// <summary>
        /// The node the component sits on; discovery and posing measure everything from it.
        /// </summary>
        Transform root;

        // Prefab rest pose: the prefab's own rest rotations, applied before the
        // dance every frame while the rest pose reset is on.
        class RestNode { public Transform t; public Vector3 pos; public Quaternion rot;
                         public Vector3 startPos; public Quaternion startRot; }
        /// <summary>
        /// Filled by CollectPrefabRest, and only for enemies with no usable bind pose. End puts
        /// startRot back on entries that are not also bones.
        /// </summary>
        readonly List<RestNode> prefabRest = new List<RestNode>();

        // Attached pieces. Re-apply the captured transform pair every frame,
        // after all bone writes, so they follow the bone they are glued to.
        class Attachment
        {
            /// <summary>
            /// piece is moved; anchor supplies its position; rotAnchor, when set, supplies its
            /// rotation instead of anchor.
            /// </summary>
            public Transform piece, anchor, rotAnchor;
            public Vector3 localPos; public Quaternion localRot;
            /// <summary>
            /// The piece's local pose at discovery, written back by End.
            /// </summary>
            public Vector3 basePos; public Quaternion baseRot;
        }
        readonly List<Attachment> attachments = new List<Attachment>();

        Bone fallbackBody;          // a rigless enemy's body mesh, driven as the body
        DanceClip clip;             // the sequence being played, resolved at Setup
        int danceId = -1;
        float duration;
        /// <summary>
        /// Compared with DanceNet.Now rather than Unity time to give the elapsed time, the clip
        /// frame and the music offset.
        /// </summary>
        double startTime;
        Enemy enemy;
        PlayerAvatar player;
        AudioSource music;
        /// <summary>
        /// Replaced by the music clip's length once music starts; used only for the music's start
        /// offset.
        /// </summary>
        float loopLength = 3.713f;
        /// <summary>
        /// The visible height, clamped to 0.3–6, used as the world-unit size of moves and
        /// thresholds.
        /// </summary>
        float scale = 1f;
        bool active;                // set once Setup has run; cleared by End
        int bindCount;              // bones placed from their prefab bind pose
        bool resetChecked;          // one frame's check of whether the reset worked
        bool resetAllowed = true;   // turned off if the reset proves to misplace
        Bounds restBounds;          // body extents as the animator left it
        Vector3 restCentre;         // their centre in the root's space, so it moves with the body

        bool silent;                // drive bones only: no music
        /// <summary>
        /// Set by End. Begin then adds a fresh component instead of reusing this one while it is
        /// being destroyed.
        /// </summary>
        bool ended;

        Rigidbody frozenBody;       // the rigidbody the freeze overrode
        /// <summary>
        /// The rigidbody's own kinematic flag, which ThawPhysics puts back.
        /// </summary>
        bool bodyWasKinematic;

        /// <summary>
        /// The result of FindPrefabRoot. The bool stops a failed search from running again.
        /// </summary>
        Transform prefabRootCached;
        bool prefabRootLooked;

        /// <summary>
        /// Name tests are case-insensitive substring matches. paw(?!n) leaves out pawn and
        /// (?&lt;!s)wing leaves out swing.
        /// </summary>
        static readonly Regex ArmRx = new Regex("arm|hand|shoulder|elbow|wrist|finger|claw|paw(?!n)|(?<!s)wing", RegexOptions.IgnoreCase);
        /// <summary>
        /// A hip counts as a leg only when a dot or underscore follows it, so hips falls through to
        /// SpineRx.
        /// </summary>
        static readonly Regex LegRx = new Regex("leg|foot|feet|thigh|knee|shin|calf|toe|ankle|hip\\.|hip_", RegexOptions.IgnoreCase);
        static readonly Regex SpineRx = new Regex("spine|pelvis|hips|torso|chest|body|belly|waist", RegexOptions.IgnoreCase);
        /// <summary>
        /// Marks the front legs of a four-legged rig, which DiscoverBones turns into arms when no
        /// arm is named.
        /// </summary>
        static readonly Regex FrontRx = new Regex("front|fore", RegexOptions.IgnoreCase);
        /// <summary>
        /// A limb node below a node with one of these names is a held object. It never supplies a
        /// limb end or a mesh corner.
        /// </summary>
        static readonly Regex HeldRx = new Regex("gun|weapon|rifle|shotgun|pistol|knife|axe|sword|scythe|hammer|spear|staff|club|bat\\b|wand|lantern|torch|flashlight|shield", RegexOptions.IgnoreCase);
        static readonly Regex HeadRx = new Regex("head|neck|skull|jaw|face", RegexOptions.IgnoreCase);
        /// <summary>
        /// A side marker must stand as a whole token, so Arm.L and left_leg match while the L that
        /// starts Leg does not.
        /// </summary>
        static readonly Regex LeftRx = new Regex("(^|[^a-z])(l|left|lft)([^a-z]|$)", RegexOptions.IgnoreCase);
        static readonly Regex RightRx = new Regex("(^|[^a-z])(r|right|rgt)([^a-z]|$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// ik and fx must be whole tokens; target, pole, aim and look match anywhere. DiscoverBones
        /// still keeps such a node when it also has an arm or leg name.
        /// </summary>
        static readonly Regex SkipRx = new Regex("(^|[^a-z])(ik|fx)([^a-z]|$)|target|pole|aim|look", RegexOptions.IgnoreCase);
        /// <summary>
        /// Name-based discovery, the limb-end search, mesh-corner collection and rest-pose
        /// collection all pass over nodes with these names.
        /// </summary>
        static readonly Regex HardSkipRx = new Regex("camera|light|particle|trail|collider|trigger|audio|sound|beam|orb|spawn|debug|vacuum|teleport|effect|spark|smoke|dust|reference|marker", RegexOptions.IgnoreCase);

        // Starts a dance on a visual body with the dance's already-agreed
        // window; ends by itself.
        public static DanceDriver Begin(GameObject target, float duration, double startTime, Enemy enemy, PlayerAvatar player, int danceId = -1, bool silent = false)
        {
            if (target == null) return null;

            DanceDriver d = target.GetComponent<DanceDriver>();
            // A component whose End has run is being destroyed, so a new one is added. A live one
            // is reused and only takes the new window.
            if (d == null || d.ended) d = target.AddComponent<DanceDriver>();

            d.danceId = danceId;
            // The clip is resolved before Setup so SetupAudio sees it. A null clip falls back to
            // the built-in one later.
            d.clip = DanceLibrary.Get(danceId);
            d.silent = silent;
            d.Setup(duration, startTime, enemy, player);
            return d;
        }

        // Stop before the window is up.
        public void Stop()
        {
            if (active) End();
        }

        void Setup(float duration, double startTime, Enemy enemy, PlayerAvatar player)
        {
            this.duration = duration;
            this.startTime = startTime;
            this.enemy = enemy;
            this.player = player;

            root = transform;

            // First use: the full one-time setup.
            if (!active)
            {
                // Bones are discovered while the body still holds the animator's pose, which is
                // what scale, restBounds and restCentre measure.
                DiscoverBones();

                if (!silent) SetupAudio();

                // The game's rigidbody physics must not sway the body under the dance.
                FreezePhysics();

                // Hurt colliders off before the dance takes the body over.
                Disarm();

                // Each driver gets one early-reset helper: a new one is added unless the helper
                // found already points at this driver.
                DanceEarlyReset earlyReset = GetComponent<DanceEarlyReset>();
                if (earlyReset == null || earlyReset.driver != this)
                    gameObject.AddComponent<DanceEarlyReset>().driver = this;

                active = true;
                return;
            }

            // Already dancing: restart the music for the new window.
            if (music != null)
            {
                music.Stop();
                UnityEngine.Object.Destroy(music);
                music = null;
            }
            // Bone data is kept across windows. Clearing lastHold makes the first frame of the new
            // window renew the stun at once.
            lastHold = -1;

            if (!silent) SetupAudio();
        }

        // Walk the hierarchy and classify bones by simple transform names:
        // arm*, leg*, spine/pelvis. Position-derived sides are the fallback for
        // rigs with anonymous limb names.
        void DiscoverBones()
        {
            bones.Clear();
            fallbackBody = null;

            // Scale for effects that use world units: the rig's own height, so per-dance amplitudes scale with the body.
            Bounds bounds = new Bounds(root.position, Vector3.one * 0.5f);
            // The box starts as half a metre around the root and is replaced by the first enabled
            // renderer's bounds. Particle, trail and line renderers are left out.
            bool first = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || !r.enabled) continue;
                if (!first) { bounds = r.bounds; first = true; } else bounds.Encapsulate(r.bounds);
            }
            // Example: a body 1.8 m tall gives scale 1.8. A 10 m body is held to 6, and a 0.1 m
            // one to 0.3.
            scale = Mathf.Clamp(bounds.size.y, 0.3f, 6f);
            restBounds = bounds;
            // Kept in root space so the tumble centre follows the body when the root moves.
            restCentre = root.InverseTransformPoint(bounds.center);

            EnemyOverrides.Override ovr = EnemyOverrides.For(enemy);
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                // Already keeps a node's first classification. Nodes with a rigidbody or joint are
                // left to physics.
                if (t == root || Already(t)) continue;
                if (t.GetComponent<Rigidbody>() != null || t.GetComponent<Joint>() != null) continue;
                string name = t.name;

                Part part;
                // An enemy's override is authoritative for the nodes it names;
                // the rest fall through to the same per-node tests as everyone else.
                if (ovr != null)
                {
                    // Nodes the override skips are dropped before any name test.
                    if (ovr.Skips(t, root)) continue;
                    part = ovr.Forced(name);
                    if (part != Part.None)
                    {
                        Add(t, part, -1);
                        continue;
                    }
                }

                // Armatures and grabbers are not body.
                if (name.IndexOf("armature", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("grabber", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // On a player only the animated "ANIM " nodes are body, and not their scale helpers.
                if (player != null && (!name.StartsWith("ANIM ", StringComparison.Ordinal)
                                   || name.IndexOf("SCALE", StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;

                if (HardSkipRx.IsMatch(name)) continue;
                if (SkipRx.IsMatch(name) && !ArmRx.IsMatch(name) && !LegRx.IsMatch(name)) continue;

                part = Part.None;
                if (ArmRx.IsMatch(name))
                {
                    // A node holding both a left and a right arm below it is a shared parent, so
                    // it is not taken as a limb.
                    if (HoldsBothSides(t, ArmRx)) continue;
                    part = IsLeft(t, name) ? Part.ArmL : Part.ArmR;
                }
                else if (LegRx.IsMatch(name))
                {
                    if (HoldsBothSides(t, LegRx)) continue;
                    part = IsLeft(t, name) ? Part.LegL : Part.LegR;
                }
                else if (HeadRx.IsMatch(name)) part = Part.Head;
                else if (SpineRx.IsMatch(name)) part = Part.Spine;

                // Depth -1 marks the bone for the depth pass below.
                if (part != Part.None) Add(t, part, -1);
            }

            // Four-legged rigs name their limbs front and back. When no arms
            // are named but some legs are front legs, those become the arms.
            bool armNamed = false, frontLegs = false;
            foreach (Bone b0 in bones)
                if (b0.part == Part.ArmL || b0.part == Part.ArmR) armNamed = true;
                else if (b0.part == Part.LegL || b0.part == Part.LegR)
                    if (FrontRx.IsMatch(b0.t.name)) frontLegs = true;
            if (!armNamed && frontLegs)
                foreach (Bone b0 in bones)
                    if (b0.part == Part.LegL || b0.part == Part.LegR)
                        if (FrontRx.IsMatch(b0.t.name))
                            b0.part = b0.part == Part.LegL ? Part.ArmL : Part.ArmR;

            // GeometricPass adds bones that names did not find, through the same Add, so a name
            // classification wins. RerootDetachedLimbs runs before depth is counted, so any
            // replacement limb root has its depth measured without the removed bone.
            GeometricPass();
            RerootDetachedLimbs();

            // Depth is how many same-side limbs sit above this one.
            foreach (Bone b in bones)
            {
                // Only bones added with depth -1 are counted here. Example: an upper arm, forearm
                // and hand all classed ArmL, each the parent of the next, get depths 0, 1 and 2.
                if (b.depth >= 0) continue;
                int d = 0;
                for (Transform p = b.t.parent; p != null && p != root; p = p.parent)
                {
                    Bone ab = Find(p);
                    if (ab != null && ab.part == b.part) d++;
                }
                b.depth = d;
            }

            // Trace each limb chain to its end and, where there is one, its middle joint.
            foreach (Bone b in bones)
            {
                // Only the top bone of each limb gets an end and a joint; nested bones move with
                // it as children.
                if (b.depth != 0 || !IsLimb(b.part)) continue;

                Vector3 rootPos = b.t.position;
                List<Bone> joints = new List<Bone>();
                // A candidate joint is a nested same-side bone whose limb still has visible mesh
                // outside the joint's subtree, or no mesh at all.
                foreach (Bone b2 in bones)
                    if (b2 != b && b2.part == b.part && b2.t.IsChildOf(b.t) && HasMeshOutside(b.t, b2.t)) joints.Add(b2);

                // The end is the farthest point of the limb; a joint whose two
                // segments reach farther, and balance best, wins over it.
                float best = 0.02f * scale, bestBalance = float.MaxValue;
                // Scores one candidate end point. A longer straight reach replaces the end and
                // clears the joint. A joint counts only when the end lies under it and neither
                // segment is below 15% of the total. It wins if its two segments are longer than
                // the best, or tie it with more even lengths. Example: segments 0.4 and 0.3 (total
                // 0.7) win over a straight reach of 0.65. A candidate must beat the best by 0.1
                // mm, and nothing within 2% of the height counts.
                void Consider(Transform endT, Vector3 endLocal0)
                {
                    Vector3 ep = endT.TransformPoint(endLocal0);
                    float reach = Vector3.Distance(ep, rootPos);
                    if (reach > best + 0.0001f) { best = reach; bestBalance = float.MaxValue; b.endT = endT; b.endLocal = endLocal0; b.joint = null; }
                    foreach (Bone j in joints)
                    {
                        if (endT == j.t || !endT.IsChildOf(j.t)) continue;
                        float seg1 = Vector3.Distance(j.t.position, rootPos);
                        float seg2 = Vector3.Distance(ep, j.t.position);
                        float total = seg1 + seg2;
                        if (seg1 < 0.15f * total || seg2 < 0.15f * total) continue;  // helper bone, not an elbow
                        float balance = Mathf.Abs(seg1 - seg2);
                        if (total > best + 0.0001f || Mathf.Abs(total - best) <= 0.0001f && balance < bestBalance)
                        { best = total; bestBalance = balance; b.endT = endT; b.endLocal = endLocal0; b.joint = j; }
                    }
                }
                // The candidates are the origin of every active descendant, then the eight corners
                // of every visible mesh's local bounds.
                b.endT = null; b.joint = null;
                foreach (Transform n in b.t.GetComponentsInChildren<Transform>(false))
                {
                    if (n == b.t || HardSkipRx.IsMatch(n.name) || SkipRx.IsMatch(n.name) || UnderHeld(n, b.t)) continue;
                    Consider(n, Vector3.zero);
                }
                foreach (MeshFilter mf in b.t.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (mf.sharedMesh == null) continue;
                    Renderer r = mf.GetComponent<Renderer>();
                    if (r == null || !r.enabled) continue;
                    if (SkipRx.IsMatch(mf.transform.name) || HardSkipRx.IsMatch(mf.transform.name)) continue;
                    if (mf.transform.name.IndexOf("map", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // A thing the body holds in its hand is another object.
                    if (UnderHeld(mf.transform, b.t)) continue;
                    Bounds lb = mf.sharedMesh.bounds;
                    // Bits 0, 1 and 2 of k pick the signs of x, y and z. For example, k = 5 gives
                    // (+1, -1, +1), so the loop covers all eight corners.
                    for (int k = 0; k < 8; k++)
                        Consider(mf.transform, lb.center + Vector3.Scale(lb.extents,
                            new Vector3((k & 1) * 2 - 1, ((k >> 1) & 1) * 2 - 1, ((k >> 2) & 1) * 2 - 1)));
                }
                b.end = b.endT;
                // A limb with no qualifying end keeps endT null and is never posed.
                if (b.endT == null) continue;

                // The joint paired with the end is the nearest one to the limb's root.
                Vector3 endP = EndPos(b);
                // The joint kept is the shallowest valid one in the hierarchy, rechecked with the
                // same 15% helper test against the final end. It is not necessarily the one
                // Consider scored.
                Bone nearJoint = null;
                int nearDepth = int.MaxValue;
                foreach (Bone j in joints)
                {
                    if (b.endT == j.t || !b.endT.IsChildOf(j.t)) continue;
                    float seg1 = Vector3.Distance(j.t.position, rootPos);
                    float seg2 = Vector3.Distance(endP, j.t.position);
                    float tot = seg1 + seg2;
                    if (seg1 < 0.15f * tot || seg2 < 0.15f * tot) continue;   // helper, not elbow
                    int depth = HierarchyDepth(j.t);
                    if (depth < nearDepth) { nearDepth = depth; nearJoint = j; }
                }
                b.joint = nearJoint;

                // Per-limb override of the end node.
                Transform ov = ovr != null ? ovr.EndNodeFor(b.t, b.t.name) : null;
                // An override end is used only when it is a proper descendant of the limb;
                // otherwise the traced end stays.
                if (ov != null && ov != b.t && ov.IsChildOf(b.t))
                {
                    b.endT = ov;
                    b.endLocal = Vector3.zero;
                    b.end = ov;
                    // The end sits on the corner of its mesh nearest the body.
                    MeshFilter own = ov.GetComponent<MeshFilter>();
                    if (own != null && own.sharedMesh != null)
                    {
                        Vector3 body = BodyReference();
                        Bounds lb = own.sharedMesh.bounds;
                        float nearest = float.PositiveInfinity;
                        for (int k = 0; k < 8; k++)
                        {
                            Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                                new Vector3((k & 1) * 2 - 1, ((k >> 1) & 1) * 2 - 1, ((k >> 2) & 1) * 2 - 1));
                            float dist = Vector3.Distance(ov.TransformPoint(corner), body);
                            if (dist < nearest) { nearest = dist; b.endLocal = corner; }
                        }
                        if (Plugin.DebugLogBones.Value)
                            Plugin.Log.LogDebug($"[Dance] {b.part}: end mesh {ov.name}, corner nearest the body (body y={body.y:F2}) at y={EndPos(b).y:F2}, pivot y={b.t.position.y:F2}");
                    }
                    // A leg whose forced end sits above its root is driven as
                    // planted: it turns about its end.
                    bool longPlant = (b.part == Part.LegL || b.part == Part.LegR)
                                     && EndPos(b).y > b.t.position.y + 0.05f;
                    // Higher means more than 5 cm above the limb root. Such a leg loses its joint
                    // and has its position driven too.
                    if (longPlant)
                    {
                        b.planted = true;
                        b.joint = null;
                        b.hasPos = true;
                    }
                    // Bend the knee (two-bone analytic IK) instead of the whole limb about one pivot.
                    if (longPlant && ovr.BendKnee)
                    {
                        // Collects the nodes between the end and the limb root that have a
                        // mesh-carrying child, the one nearest the root first. The bend needs
                        // exactly two: the first becomes ankleT and the second kneeT.
                        var nodes = new List<Transform>();
                        for (Transform p = ov.parent; p != null && p != b.t; p = p.parent)
                        {
                            bool carries = false;
                            foreach (Transform c in p) if (c.GetComponent<MeshFilter>() != null) { carries = true; break; }
                            if (carries) nodes.Insert(0, p);
                        }
                        if (nodes.Count == 2) { b.ankleT = nodes[0]; b.kneeT = nodes[1]; }
                        if (Plugin.DebugLogBones.Value)
                            Plugin.Log.LogDebug($"[Dance] {b.part}: knee bend {(b.kneeT != null ? "ankle " + b.ankleT.name + ", knee " + b.kneeT.name : $"not possible ({nodes.Count} segment nodes)")}");
                    }
                    if (Plugin.DebugLogBones.Value)
                        Plugin.Log.LogDebug($"[Dance] {b.part}: end forced to {ov.name}{(longPlant ? " (foot pivot)" : "")}");
                }
                else if (b.part == Part.LegL || b.part == Part.LegR)
                {
                    // A leg whose end points upward is rigged from the foot up:
                    // judged on the prefab's pose, or on the live one when the
                    // prefab's chain has collapsed onto a point.
                    bool collapsed = Vector3.Distance(PrefabTwin(b.t).position, PrefabTwin(b.endT).position) < 0.05f
                                     && Vector3.Distance(b.t.position, b.endT.position) > 0.2f;
                    // view maps a node to its prefab twin, or to the node itself once the prefab
                    // chain counts as collapsed. Example: twins 0.01 m apart in the prefab while
                    // the live nodes are 0.5 m apart.
                    Func<Transform, Transform> view = PrefabTwin;
                    if (collapsed) view = x => x;
                    if (collapsed && Plugin.DebugLogBones.Value)
                        Plugin.Log.LogDebug($"[Dance] {b.part}: prefab chain collapsed, judging on the live pose.");

                    Vector3 pivot = view(b.t).position;
                    Vector3 tip = view(b.endT).TransformPoint(b.endLocal);
                    float len = Vector3.Distance(tip, pivot);
                    // Upward means the tip rises more than a fifth of the leg's length above the
                    // pivot. For example, a 1 m leg whose tip is 0.3 m above its root qualifies.
                    if (tip.y > pivot.y + 0.2f * len)
                    {
                        // Drive it planted about its highest node, or the highest
                        // corner of its meshes if no node comes near that.
                        Transform topNode = null;
                        float topRise = float.NegativeInfinity;
                        foreach (Transform n in b.t.GetComponentsInChildren<Transform>(false))
                        {
                            if (n == b.t || HardSkipRx.IsMatch(n.name) || SkipRx.IsMatch(n.name) || UnderHeld(n, b.t)) continue;
                            float rise = view(n).position.y - pivot.y;
                            if (rise > topRise) { topRise = rise; topNode = n; }
                        }
                        float meshRise = float.NegativeInfinity;
                        Transform meshNode = null;
                        Vector3 meshCorner = Vector3.zero;
                        foreach (MeshFilter mf in b.t.GetComponentsInChildren<MeshFilter>(false))
                        {
                            if (mf.sharedMesh == null || UnderHeld(mf.transform, b.t)) continue;
                            Renderer r = mf.GetComponent<Renderer>();
                            if (r == null || !r.enabled) continue;
                            if (HardSkipRx.IsMatch(mf.transform.name) || SkipRx.IsMatch(mf.transform.name)) continue;
                            Bounds lb = mf.sharedMesh.bounds;
                            Transform vt = view(mf.transform);
                            for (int k = 0; k < 8; k++)
                            {
                                Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                                    new Vector3((k & 1) * 2 - 1, ((k >> 1) & 1) * 2 - 1, ((k >> 2) & 1) * 2 - 1));
                                float rise = vt.TransformPoint(corner).y - pivot.y;
                                if (rise > meshRise) { meshRise = rise; meshNode = mf.transform; meshCorner = corner; }
                            }
                        }
                        // The top node wins when it rises over 1 cm and reaches at least 60% of
                        // the highest mesh corner's rise. Example: node 0.5 and corner 0.7 picks
                        // the node, since 0.5 ≥ 0.42.
                        if (topNode != null && topRise >= 0.6f * meshRise && topRise > 0.01f)
                        {
                            b.endT = topNode;
                            b.endLocal = Vector3.zero;
                        }
                        else if (meshNode != null && meshRise > 0.01f)
                        {
                            b.endT = meshNode;
                            b.endLocal = meshCorner;
                        }
                        b.end = b.endT;
                        // Planted legs drop their joint and have their position driven; LateUpdate
                        // turns them about endT.
                        b.planted = true;
                        b.joint = null;
                        b.hasPos = true;
                    }
                }
            }

            // Enemies only. It can add or repurpose a Spine bone, and it relies on the limb ends
            // found above.
            if (enemy != null) PromoteBodyRoot();

            // Shallowest first, so LateUpdate poses every ancestor bone before its descendants
            // read their world positions.
            bones.Sort((a, b) => HierarchyDepth(a.t).CompareTo(HierarchyDepth(b.t)));

            bool hasLimbs = false;
            foreach (Bone b in bones)
                if (b.part == Part.ArmL || b.part == Part.ArmR || b.part == Part.LegL || b.part == Part.LegR) hasLimbs = true;

            // Without limbs the dance falls back to moving one body node as a whole.
            if (!hasLimbs)
            {
                // Rigless enemies hang the whole body off one child of the root.
                // Drive the body with the Spine path; pick the child with the
                // most meshes, preferring animated ones.
                Transform bestRoot = null; int best = 0;
                foreach (Transform rm in root)
                {
                    if (rm.GetComponent<Rigidbody>() != null) continue;
                    int meshes = 0;
                    foreach (Renderer r in rm.GetComponentsInChildren<Renderer>())
                        if (r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)) meshes++;
                    if (meshes == 0) continue;
                    bool animated = rm.GetComponentInChildren<Animator>(true) != null
                                    || rm.GetComponentInChildren<Animation>(true) != null;
                    if (animated) meshes += 1000; // any animation beats geometry size
                    if (meshes > best) { best = meshes; bestRoot = rm; }
                }
                // When no child qualifies, the root itself becomes the body, unless a rigidbody
                // sits on it.
                if (bestRoot == null && root.GetComponent<Rigidbody>() == null) bestRoot = root;
                if (bestRoot != null)
                {
                    fallbackBody = new Bone { t = bestRoot, part = Part.Spine, depth = 0, hasPos = true };
                    // If the node is already a bone, that bone keeps driving it and fallbackBody
                    // stays out of the list.
                    if (Find(bestRoot) == null) bones.Add(fallbackBody);
                }
            }

            if (Plugin.DebugLogBones.Value)
            {
                startLocalPos.Clear();
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    startLocalPos[t] = t.localPosition;
            }

            prefabRest.Clear();
            // The prefab rest pose is gathered only when no bind pose was usable, so only one of
            // the two reset sources ever applies.
            if (enemy != null && Plugin.RigidRestPose.Value && bindCount == 0) CollectPrefabRest();

            attachments.Clear();
            // Each piece the override names is glued to its anchor with the offset it has now, in
            // the anchor's space. An anchor that is the piece itself or lies below it is refused.
            if (ovr != null && ovr.Attach.Count > 0)
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    string anchor = ovr.AnchorFor(t.name);
                    if (anchor == null) continue;
                    Transform at = EnemyOverrides.FindNamed(root, anchor);
                    if (at == null || at == t || at.IsChildOf(t)) continue;
                    attachments.Add(new Attachment {
                        piece = t, anchor = at, localPos = at.InverseTransformPoint(t.position),
                        localRot = Quaternion.Inverse(at.rotation) * t.rotation,
                        basePos = t.localPosition, baseRot = t.localRotation });
                }
            // Level pieces keep their position under their parent but take their rotation from the
            // root.
            if (ovr != null && ovr.Level != null)
                // Pieces kept level with the body root rather than their bone.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (!ovr.Level.IsMatch(t.name) || t.parent == null) continue;
                    attachments.Add(new Attachment {
                        piece = t, anchor = t.parent, rotAnchor = root,
                        localPos = t.localPosition,
                        localRot = Quaternion.Inverse(root.rotation) * t.rotation,
                        basePos = t.localPosition, baseRot = t.localRotation });
                }

            if (Plugin.DebugLogBones.Value)
            {
                string who = enemy != null ? (enemy.EnemyParent?.enemyName ?? enemy.name)
                             : (player != null ? "player" : root.name);
                if (enemy != null) who += " [" + EnemyOverrides.Key(enemy) + (ovr != null ? ", override" : "") + "] root=" + root.name;
                Plugin.Log.LogDebug($"[Dance] {who}: {bones.Count} bones, limbs={hasLimbs}, height={scale:F2}");
                foreach (Bone b in bones)
                {
                    string extra = "";
                    if (b.depth == 0 && IsLimb(b.part))
                        extra = b.endT == null ? "  NO END" : "  end=" + b.endT.name +
                            (b.joint != null ? " joint=" + b.joint.t.name : "") +
                            (b.planted ? " PLANTED" : "");
                    Plugin.Log.LogDebug($"[Dance]   {b.part} d{b.depth}  {Path(b.t)}{extra}");
                }
            }
        }

        // Classifies bones by where they sit in the skinned mesh's bind pose,
        // and records each bone's bind pose as its rest pose.
        void GeometricPass()
        {
            // Each skinned mesh with at least four usable bones is handled separately. Already and
            // Find still keep a single bone per node across meshes.
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null || smr.bones == null) continue;
                Matrix4x4[] binds = smr.sharedMesh.bindposes;
                Transform[] smrBones = smr.bones;
                int count = Mathf.Min(binds.Length, smrBones.Length);
                if (count < 4) continue;

                var rest = new Dictionary<Transform, Vector3>();
                var restMatrix = new Dictionary<Transform, Matrix4x4>();
                float minY = float.PositiveInfinity, maxY = float.NegativeInfinity, sumX = 0f;
                for (int i = 0; i < count; i++)
                {
                    if (smrBones[i] == null || rest.ContainsKey(smrBones[i])) continue;
                    // A bind pose maps mesh space into the bone's space. Its inverse is therefore
                    // the bone's rest matrix in mesh space, and column 3 is its rest position.
                    Matrix4x4 m = binds[i].inverse;
                    Vector3 p = m.GetColumn(3);
                    rest[smrBones[i]] = p;
                    restMatrix[smrBones[i]] = m;
                    minY = Mathf.Min(minY, p.y);
                    maxY = Mathf.Max(maxY, p.y);
                    sumX += p.x;
                }
                float height = maxY - minY;
                // Bones that span no height cannot be split into regions.
                if (rest.Count < 4 || height <= 0.001f) continue;

                // The centre line, and the height at which the limbs leaving it
                // count as arms rather than legs.
                float midX = sumX / rest.Count;
                // Example: bones 2 m tall around midX 0 give a 0.06 m band. Bones inside it are
                // central, and their mean height becomes the shoulder line.
                float band = 0.03f * height;
                float shoulderY = 0f;
                int central = 0;
                foreach (KeyValuePair<Transform, Vector3> kv in rest)
                {
                    if (Mathf.Abs(kv.Value.x - midX) <= band) { shoulderY += kv.Value.y; central++; }
                }
                // With no central bone, the shoulder line sits at half the height.
                shoulderY = central > 0 ? shoulderY / central : minY + 0.5f * height;

                foreach (KeyValuePair<Transform, Vector3> kv in rest)
                {
                    Transform t = kv.Key;
                    if (t == root || Already(t)) continue;
                    if (t.GetComponent<Rigidbody>() != null || t.GetComponent<Joint>() != null) continue;
                    if (t.name.IndexOf("armature", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    // The topmost ancestor off the centre line decides the limb.
                    Transform outer = null;
                    // The walk stops at the first ancestor that is not one of this mesh's bones.
                    for (Transform p = t; p != null && rest.ContainsKey(p); p = p.parent)
                        if (Mathf.Abs(rest[p].x - midX) > band) outer = p;

                    Part part;
                    if (outer == null)
                    {
                        // Central nodes above 80% of the height are Head, unless something below
                        // them leaves the centre line; then they are the Spine it branches from.
                        // Between 25% and 80% a node is Spine, and below a quarter it is skipped.
                        float y = kv.Value.y;
                        if (y > minY + 0.8f * height)
                        {
                            bool branches = false;
                            foreach (Transform c in t.GetComponentsInChildren<Transform>(true))
                            {
                                if (c != t && rest.TryGetValue(c, out Vector3 cp) && Mathf.Abs(cp.x - midX) > band)
                                {
                                    branches = true;
                                    break;
                                }
                            }
                            part = branches ? Part.Spine : Part.Head;
                        }
                        else if (y > minY + 0.25f * height) part = Part.Spine;
                        else continue;
                    }
                    else
                    {
                        // The side and the arm-or-leg choice come from the bind pose, not the live
                        // pose.
                        bool left = rest[outer].x < midX;
                        part = rest[outer].y > shoulderY ? (left ? Part.ArmL : Part.ArmR) : (left ? Part.LegL : Part.LegR);
                    }
                    Add(t, part, -1);
                }

                // Records each bound bone's rest pose in its parent's space. It adds undriven None
                // bones so a rest-pose reset can place them too.
                Matrix4x4 meshToWorld = smr.transform.localToWorldMatrix;
                foreach (KeyValuePair<Transform, Matrix4x4> kv in restMatrix)
                {
                    Transform t = kv.Key;
                    if (t == root || t.parent == null) continue;
                    if (t.GetComponent<Rigidbody>() != null || t.GetComponent<Joint>() != null) continue;
                    Bone b = Find(t);
                    if (b == null)
                    {
                        b = new Bone { t = t, part = Part.None, depth = 0 };
                        bones.Add(b);
                    }
                    // When the parent is also bound, the local pose is the parent's rest matrix
                    // inverted times the child's. Otherwise the mesh's current world matrix
                    // carries the rest matrix into the parent's live space. The mesh and the
                    // matrix are then kept so LateUpdate can redo this as the parent moves.
                    bool parentBound = restMatrix.TryGetValue(t.parent, out Matrix4x4 parentMatrix);
                    Matrix4x4 local = parentBound ? parentMatrix.inverse * kv.Value
                                                  : t.parent.worldToLocalMatrix * meshToWorld * kv.Value;
                    Vector3 pos = local.GetColumn(3);
                    Quaternion rot = local.rotation;
                    // Rejects non-finite results and matrices with a tiny or negative determinant,
                    // which would squash or mirror the bone.
                    if (!Finite(pos) || !Finite(rot) || Mathf.Abs(local.determinant) < 1e-9f || local.determinant < 0f)
                    {
                        if (Plugin.DebugLogBones.Value)
                            Plugin.Log.LogWarning($"[Dance] no usable bind pose for {t.name} (det {local.determinant:G3})");
                        continue;
                    }
                    b.bindPos = pos;
                    b.bindRot = Quaternion.Normalize(rot);
                    b.hasBind = true;
                    b.hasPos = true;
                    if (!parentBound)
                    {
                        b.bindMeshRoot = smr.transform;
                        b.bindWorld = kv.Value;
                    }
                    // Counts bones the rest-pose reset can place; a count of zero lets
                    // CollectPrefabRest run instead.
                    bindCount++;
                }
            }
        }

        static bool IsLimb(Part p) => p == Part.ArmL || p == Part.ArmR || p == Part.LegL || p == Part.LegR;

        static Vector3 EndPos(Bone b) => b.endT.TransformPoint(b.endLocal);

        /// <summary>
        /// For a planted leg the root node's height is taken as the foot; for others, the end
        /// point.
        /// </summary>
        static Vector3 FootPos(Bone b) => b.planted ? b.t.position : EndPos(b);

        // Two-bone analytic IK: aims the limb's end along dir at reach times its
        // length, bending the joint toward pole.
        static Vector3 TwoBone(Bone limb, Vector3 dir, float reach, Vector3 pole, float blend, Vector3 up, Vector3 fwd)
        {
            Vector3 a = limb.t.position;
            Vector3 j = limb.joint.t.position;
            Vector3 e = EndPos(limb);
            float upper = Vector3.Distance(j, a);
            float lower = Vector3.Distance(e, j);
            float total = upper + lower;
            // If either segment is under 5% of the total, the chain is treated as straight. The
            // root just turns its end onto dir, and the full-length point is returned.
            if (upper < 0.05f * total || lower < 0.05f * total)
            {
                Vector3 aim = e - a;
                if (aim.sqrMagnitude > 1e-8f)
                    limb.t.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(aim.normalized, dir), blend) * limb.t.rotation;
                return a + dir * total;
            }
            // span is kept strictly between the segments' difference and their sum, so the
            // triangle always exists. Example: segments 1 and 1 with reach 0.5 give span 1 and cos
            // = (1 + 1 - 1) / 2 = 0.5. The joint then sits 0.5 along the axis and 0.87 out along
            // bend.
            float span = Mathf.Clamp(reach * total, Mathf.Abs(upper - lower) + 0.0001f, total - 0.0001f);
            Vector3 target = a + dir * span;
            Vector3 axis = (target - a) / span;
            // bend is pole with its component along the axis removed. When pole lies along the
            // axis, up and then fwd supply a side instead.
            Vector3 bend = pole - Vector3.Dot(pole, axis) * axis;
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.Cross(axis, up);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.Cross(axis, fwd);
            bend.Normalize();
            float cos = Mathf.Clamp((upper * upper + span * span - lower * lower) / (2f * upper * span), -1f, 1f);
            float sin = Mathf.Sqrt(1f - cos * cos);
            Vector3 jointGoal = a + axis * (upper * cos) + bend * (upper * sin);
            Quaternion swing = Quaternion.FromToRotation(j - a, jointGoal - a);
            // Rotations are pre-multiplied in world space and slerped from identity by blend.
            // Blend 0 leaves the pose as it is; 1 applies the full swing.
            limb.t.rotation = Quaternion.Slerp(Quaternion.identity, swing, blend) * limb.t.rotation;
            // The joint is read again after the limb has swung, because the fold must start from
            // where the swing moved it.
            Vector3 jointNow = limb.joint.t.position;
            Quaternion fold = Quaternion.FromToRotation(EndPos(limb) - jointNow, target - jointNow);
            limb.joint.t.rotation = Quaternion.Slerp(Quaternion.identity, fold, blend) * limb.joint.t.rotation;
            return target;
        }

        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        static bool Finite(Quaternion q)
        {
            // Also rejects a near-zero quaternion, which cannot be normalised.
            return !float.IsNaN(q.x) && !float.IsNaN(q.y) && !float.IsNaN(q.z) && !float.IsNaN(q.w)
                && Mathf.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w) > 1e-6f;
        }

        Bounds VisibleBounds()
        {
            // With no visible renderer, the result is an empty box at the root.
            Bounds bounds = new Bounds(root.position, Vector3.zero);
            bool first = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || !r.enabled) continue;
                if (!first) { bounds = r.bounds; first = true; } else bounds.Encapsulate(r.bounds);
            }
            return bounds;
        }

        static int HierarchyDepth(Transform t)
        {
            int d = 0;
            // Counts ancestors, so a scene-root object has depth 0.
            for (; t != null && t.parent != null; t = t.parent) d++;
            return d;
        }

        static Transform Farthest(Transform t)
        {
            Transform far = null;
            float best = 0f;
            Vector3 from = t.position;
            foreach (Transform n in t.GetComponentsInChildren<Transform>(false))
            {
                if (n == t || HardSkipRx.IsMatch(n.name) || SkipRx.IsMatch(n.name)) continue;
                float dist = Vector3.Distance(n.position, from);
                if (dist > best) { best = dist; far = n; }
            }
            return far;
        }

        void Add(Transform t, Part part, int depth)
        {
            if (Already(t)) return;
            // Spine bones drive position from the start; limbs and head begin rotation-only.
            bones.Add(new Bone { t = t, part = part, depth = depth, hasPos = part == Part.Spine });
        }

        bool Already(Transform t) => Find(t) != null;

        Bone Find(Transform t)
        {
            foreach (Bone b in bones) if (b.t == t) return b;
            return null;
        }

        // A node holding both a left and a right limb below it is a common parent, not a limb.
        static bool HoldsBothSides(Transform t, Regex limb)
        {
            bool left = false, right = false;
            foreach (Transform n in t.GetComponentsInChildren<Transform>(false))
            {
                // Only descendants whose names also pass the same limb test count.
                if (n == t || !limb.IsMatch(n.name)) continue;
                if (LeftRx.IsMatch(n.name)) left = true;
                if (RightRx.IsMatch(n.name)) right = true;
                if (left && right) return true;
            }
            return false;
        }

        bool IsLeft(Transform t, string name)
        {
            bool left = LeftRx.IsMatch(name);
            bool right = RightRx.IsMatch(name);
            if (left && !right) return true;
            if (right && !left) return false;
            // When a name has both side markers or neither, the node's side of the root decides:
            // negative local x is left.
            return root.InverseTransformPoint(t.position).x < 0f;
        }

        static string Path(Transform t)
        {
            string path = t.name;
            int n = 0;
            while (t.parent != null && n++ < 12)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        void FreezePhysics()
        {
            // Only enemies with a live rigidbody are frozen, and only with the option on.
            if (enemy == null || !Plugin.FreezePhysics.Value) return;
            if (!enemy.HasRigidbody || enemy.Rigidbody == null || enemy.Rigidbody.rb == null) return;

            frozenBody = enemy.Rigidbody.rb;
            // A body that is already kinematic is recorded but left untouched, so ThawPhysics
            // writes back the same flag.
            bodyWasKinematic = frozenBody.isKinematic;
            // Zero velocity first so the body does not carry its motion into the freeze.
            if (!bodyWasKinematic)
            {
                frozenBody.linearVelocity = Vector3.zero;
                frozenBody.angularVelocity = Vector3.zero;
                frozenBody.isKinematic = true;
            }
        }

        // Keep the enemy's hurt colliders from hurting players for the dance.
        void Disarm()
        {
            disarmed.Clear();
            if (enemy == null) return;
            // Covers every hurt collider under the enemy parent, or under the transform root when
            // there is none, inactive ones included. Each collider's previous playerLogic is kept.
            foreach (HurtCollider hc in (enemy.EnemyParent != null ? enemy.EnemyParent.transform : enemy.transform.root)
                                .GetComponentsInChildren<HurtCollider>(true))
            {
                disarmed.Add(new KeyValuePair<HurtCollider, bool>(hc, hc.playerLogic));
                hc.playerLogic = false;
            }
        }

        // Restore the colliders' player logic.
        void Rearm()
        {
            // Colliders destroyed in the meantime are skipped. Clearing the list makes a second
            // call, such as End followed by OnDestroy, do nothing.
            foreach (KeyValuePair<HurtCollider, bool> d in disarmed)
                if (d.Key != null) d.Key.playerLogic = d.Value;
            disarmed.Clear();
        }

        // Master side: keep the enemy stunned or frozen, and its agent stopped,
        // for the rest of the window. Renewed every half second.
        void HoldEachFrame(double elapsed)
        {
            // Stun state is set only on the master client or in singleplayer; other peers only
            // pose.
            if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (elapsed - lastHold < 0.5 && lastHold >= 0) return;
            lastHold = elapsed;

            // The hold runs half a second past the window so it cannot lapse between renewals.
            // Example: duration 10 and elapsed 3 give 7.5 s.
            float left = (float)(duration - elapsed) + 0.5f;
            if (left <= 0) return;

            // Enemies with a stun state are stunned, and the timer is raised if Set left it lower.
            // Others are frozen for the same time.
            if (enemy.HasStateStunned && enemy.StateStunned != null)
            {
                enemy.StateStunned.Set(left);
                if (enemy.StateStunned.stunTimer < left) enemy.StateStunned.stunTimer = left;
            }
            else enemy.Freeze(left);

            if (enemy.HasNavMeshAgent && enemy.NavMeshAgent != null)
                enemy.NavMeshAgent.Stop(0.2f);
        }

        void ThawPhysics()
        {
            if (frozenBody != null)
            {
                // Nulling frozenBody makes later calls do nothing.
                frozenBody.isKinematic = bodyWasKinematic;
                frozenBody = null;
            }
        }

        // Put the animator's pose back onto the bones this component last
        // wrote, so an interrupted dance never leaves a body mid-pose.
        internal void RestoreBase()
        {
            // A node is put back only while it still holds exactly what this component wrote, so a
            // newer write by the animator is kept.
            foreach (Bone b in bones)
            {
                if (b.t == null || !b.initialised) continue;
                if (b.t.localRotation == b.lastWritten) b.t.localRotation = b.baseRot;
                if (b.hasPos && b.t.localPosition == b.lastWrittenPos) b.t.localPosition = b.basePos;
            }
        }

        // The body's centre: a spine bone's own mesh, else the first non-limb
        // mesh under a spine bone, else the root.
        Vector3 BodyReference()
        {
            foreach (Bone b in bones)
            {
                if (b.part != Part.Spine || b.t == null) continue;
                Renderer r = b.t.GetComponent<Renderer>();
                if (r != null) return r.bounds.center;
            }
            foreach (Bone b in bones)
            {
                if (b.part != Part.Spine || b.t == null) continue;
                Renderer r = b.t.GetComponentInChildren<Renderer>();
                // Renderers with limb names are passed over so a limb mesh is not taken for the
                // body.
                if (r != null && !IsLimbName(r.transform.name)) return r.bounds.center;
            }
            return root.position;
        }

        static bool IsLimbName(string n)
        {
            // A plain substring test, so any name containing arm, leg or foot counts.
            return n.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("leg", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("foot", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // When limbs or head hang outside every spine bone, drive their common
        // ancestor as the body instead.
        void PromoteBodyRoot()
        {
            List<Bone> spines = new List<Bone>();
            List<Bone> outer = new List<Bone>();
            foreach (Bone b in bones)
            {
                // Outer parts are the head and limbs whose end lies off their root node; nested
                // bones are ignored.
                if (b.depth != 0 || b.t == null) continue;
                if (b.part == Part.Spine) spines.Add(b);
                else if (b.part == Part.Head || IsLimb(b.part) && b.endT != null && b.endT != b.t) outer.Add(b);
            }

            EnemyOverrides.Override ovr = EnemyOverrides.For(enemy);
            // A body node named by the override wins over the search.
            Transform forced = ovr != null && ovr.Body != null ? EnemyOverrides.FindNamed(root, ovr.Body) : null;
            Transform body;
            if (forced != null) body = forced;
            else
            {
                // Promotion needs at least one spine and one outer part, and some outer part that
                // is under no spine bone.
                if (spines.Count == 0 || outer.Count == 0) return;
                bool outside = false;
                foreach (Bone o in outer)
                {
                    bool under = false;
                    foreach (Bone s in spines)
                        if (o.t.IsChildOf(s.t)) { under = true; break; }
                    if (!under) { outside = true; break; }
                }
                if (!outside) return;
                body = spines[0].t;
                // Example: a spine under Body/Torso and an arm under Body/ArmRig make Body the new
                // spine root.
                foreach (Bone s in spines) body = CommonAncestor(body, s.t);
                foreach (Bone o in outer) body = CommonAncestor(body, o.t);
            }

            // The promoted node must be the root or lie under it, and must not carry a rigidbody.
            if (body == null || (body != root && !body.IsChildOf(root)) || body.GetComponent<Rigidbody>() != null) return;

            // The other spine bones drop to depth 1, so only the promoted node moves the body and
            // takes the floor lift.
            foreach (Bone s in spines)
                if (s.t != body) s.depth = 1;

            Bone existing = Find(body);
            if (existing != null)
            {
                existing.part = Part.Spine;
                existing.depth = 0;
                existing.hasPos = true;
            }
            else bones.Add(new Bone { t = body, part = Part.Spine, depth = 0, hasPos = true });

            if (Plugin.DebugLogBones.Value)
                Plugin.Log.LogDebug("[Dance] body root promoted to " + body.name + " (limbs or head were outside the spine)");
        }

        // The node at the same place in the enemy's prefab, or t itself.
        Transform PrefabTwin(Transform t)
        {
            // Players, and nodes without a matching prefab path, are measured on the live node.
            if (t == null || enemy == null) return t;
            Transform prefabRoot = FindPrefabRoot();
            if (prefabRoot == null) return t;
            Transform twin = Twin(root, t, prefabRoot);
            return twin != null ? twin : t;
        }

        Transform FindPrefabRoot()
        {
            if (prefabRootCached != null) return prefabRootCached;
            if (prefabRootLooked) return null;
            prefabRootLooked = true;

            Transform top = enemy.EnemyParent != null ? enemy.EnemyParent.transform : enemy.transform.root;
            string key = EnemyOverrides.Key(enemy);
            GameObject prefab = null;
            foreach (EnemyParent p in Resources.FindObjectsOfTypeAll<EnemyParent>())
            {
                // Objects that are not in a valid scene are assets, so only prefab assets match.
                // The name must equal the override key, with or without the Enemy - prefix.
                if (p == null || p.gameObject.scene.IsValid()) continue;
                string name = p.gameObject.name;
                if (name == key || name == "Enemy - " + key)
                {
                    prefab = p.gameObject;
                    break;
                }
            }
            if (prefab == null)
            {
                if (Plugin.DebugLogBones.Value)
                    Plugin.Log.LogDebug("[Dance] no prefab asset found for " + key + "; measuring on the live pose.");
                return null;
            }
            // Finds this driver's root in the prefab by the root's path under the enemy's top
            // node.
            prefabRootCached = Twin(top, root, prefab.transform);
            return prefabRootCached;
        }

        // The prefab's rest rotations for the body chain and aim/code nodes.
        void CollectPrefabRest()
        {
            Transform prefabRoot = FindPrefabRoot();
            if (prefabRoot == null) return;
            GameObject prefab = prefabRoot.root.gameObject;

            HashSet<Transform> chain = new HashSet<Transform>();
            foreach (Bone b in bones)
            {
                if (b.t == null) continue;
                // The chain is every node from a spine or head bone up to the root, the root
                // itself excluded.
                if (b.part == Part.Spine || b.part == Part.Head)
                    for (Transform p = b.t; p != null && p != root; p = p.parent) chain.Add(p);
            }

            foreach (Transform n in root.GetComponentsInChildren<Transform>(true))
            {
                if (n == root || HardSkipRx.IsMatch(n.name)) continue;
                if (n.GetComponent<Rigidbody>() != null || n.GetComponent<Joint>() != null) continue;
                // Nodes with code or aim in their name are reset too, wherever they sit.
                bool aimNode = n.name.IndexOf("code", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.name.IndexOf("aim", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!chain.Contains(n) && !aimNode) continue;
                Transform twin = Twin(root, n, prefabRoot);
                if (twin == null) continue;
                // Only the rotation comes from the prefab. pos and startPos both keep the live
                // local position, and startRot is what End restores.
                prefabRest.Add(new RestNode { t = n, pos = n.localPosition, rot = twin.localRotation,
                                              startPos = n.localPosition, startRot = n.localRotation });
            }

            if (Plugin.DebugLogBones.Value)
                Plugin.Log.LogDebug($"[Dance] prefab rest pose: {prefabRest.Count} nodes from \"{prefab.name}\".");
        }

        // Follows t's path below top down the same path below otherTop, by
        // sibling index where the name agrees, else by name.
        static Transform Twin(Transform top, Transform t, Transform otherTop)
        {
            List<Transform> path = new List<Transform>();
            // path lists t and its ancestors up to top. If the walk ends without meeting top, t is
            // not under top and null is returned. When t is top, the path is empty and otherTop
            // itself comes back.
            for (Transform p = t; p != null && p != top; p = p.parent) path.Add(p);
            if (path.Count > 0 && path[path.Count - 1].parent != top) return null;
            path.Reverse();

            Transform at = otherTop;
            foreach (Transform step in path)
            {
                int index = step.GetSiblingIndex();
                // The child at the same sibling index is taken when its name matches. Otherwise
                // the first child with that name is used, so reordered siblings still pair up.
                Transform next = index < at.childCount && at.GetChild(index).name == step.name ? at.GetChild(index) : null;
                if (next == null)
                {
                    foreach (Transform c in at)
                        if (c.name == step.name) { next = c; break; }
                }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        // A limb root whose own mesh sits far from it drives nothing of its
        // own: hand the limb to the nearest same-side bone below that carries
        // its mesh close by.
        void RerootDetachedLimbs()
        {
            EnemyOverrides.Override ovr = EnemyOverrides.For(enemy);
            // An override can turn re-rooting off.
            if (ovr != null && ovr.NoReroot) return;

            Transform prefabRoot = enemy != null ? FindPrefabRoot() : null;
            Transform PrefabNode(Transform t)
            {
                if (prefabRoot == null) return t;
                Transform twin = Twin(root, t, prefabRoot);
                return twin != null ? twin : t;
            }

            // A top limb bone has no ancestor below the root that is a bone of the same part.
            List<Bone> tops = new List<Bone>();
            foreach (Bone b in bones)
            {
                if (!IsLimb(b.part)) continue;
                bool nested = false;
                for (Transform p = b.t.parent; p != null && p != root; p = p.parent)
                {
                    Bone above = Find(p);
                    if (above != null && above.part == b.part) { nested = true; break; }
                }
                if (!nested) tops.Add(b);
            }

            foreach (Bone limb in tops)
            {
                Transform pt = PrefabNode(limb.t);
                // Measured on the prefab twin when there is one, so the live animated pose does
                // not sway the test.
                List<Vector3> corners = MeshCorners(pt, false);
                if (corners.Count == 0) continue;
                float extent = 0f;
                foreach (Vector3 c in corners) extent = Mathf.Max(extent, Vector3.Distance(c, pt.position));

                Transform firstMesh = FirstMeshNode(pt);
                if (firstMesh == null) continue;
                float gap = float.MaxValue;
                foreach (Vector3 c in MeshCorners(firstMesh, true)) gap = Mathf.Min(gap, Vector3.Distance(c, pt.position));
                // A limb stays when the nearest corner of its first mesh is within a quarter of
                // the limb's mesh extent. Example: an extent of 1 m and a gap of 0.3 m make it
                // detached.
                if (extent < 0.0001f || gap <= 0.25f * extent) continue;

                Bone best = null;
                int bestDepth = int.MaxValue;
                foreach (Bone b in bones)
                {
                    if (b == limb || b.part != limb.part || !b.t.IsChildOf(limb.t)) continue;
                    Transform bt = PrefabNode(b.t);
                    List<Vector3> own = MeshCorners(bt, false);
                    if (own.Count == 0) continue;
                    float near = float.MaxValue;
                    foreach (Vector3 c in own) near = Mathf.Min(near, Vector3.Distance(c, bt.position));
                    if (near > 0.25f * extent) continue;
                    int depth = HierarchyDepth(b.t);
                    // Among nested same-part bones with their own mesh within that quarter, the
                    // shallowest is chosen.
                    if (depth < bestDepth) { bestDepth = depth; best = b; }
                }
                if (best != null)
                {
                    // Only the old root is removed. The chosen bone is already in the list, and
                    // its depth is counted afterwards.
                    bones.Remove(limb);
                    if (Plugin.DebugLogBones.Value)
                        Plugin.Log.LogDebug($"[Dance] limb re-rooted: {limb.t.name} is {gap:F2} m from its mesh, driving {best.t.name} instead");
                }
            }
        }

        static bool UnderHeld(Transform t, Transform limb)
        {
            // Checks t and its ancestors up to, but not including, limb.
            for (Transform p = t; p != null && p != limb; p = p.parent)
                if (HeldRx.IsMatch(p.name)) return true;
            return false;
        }

        static Transform FirstMeshNode(Transform t)
        {
            Transform first = null;
            int bestDepth = int.MaxValue;
            // Returns the shallowest visible, non-skipped mesh node below t, or null.
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(false))
            {
                if (mf.sharedMesh == null) continue;
                Renderer r = mf.GetComponent<Renderer>();
                if (r == null || !r.enabled) continue;
                if (HardSkipRx.IsMatch(mf.transform.name) || SkipRx.IsMatch(mf.transform.name) || UnderHeld(mf.transform, t)) continue;
                int depth = HierarchyDepth(mf.transform);
                if (depth < bestDepth) { bestDepth = depth; first = mf.transform; }
            }
            return first;
        }

        // World corners of the visible mesh bounds under t (or of t's own mesh only).
        static List<Vector3> MeshCorners(Transform t, bool selfOnly = false)
        {
            List<Vector3> corners = new List<Vector3>();
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(false))
            {
                // selfOnly keeps t's own mesh and ignores those below it.
                if (selfOnly && mf.transform != t) continue;
                if (mf.sharedMesh == null || UnderHeld(mf.transform, t)) continue;
                Renderer r = mf.GetComponent<Renderer>();
                if (r == null || !r.enabled) continue;
                if (HardSkipRx.IsMatch(mf.transform.name) || SkipRx.IsMatch(mf.transform.name)) continue;
                Bounds lb = mf.sharedMesh.bounds;
                for (int k = 0; k < 8; k++)
                    corners.Add(mf.transform.TransformPoint(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((k & 1) * 2 - 1, ((k >> 1) & 1) * 2 - 1, ((k >> 2) & 1) * 2 - 1))));
            }
            return corners;
        }

        // True if the limb has a visible mesh outside the joint's subtree, or none at all.
        static bool HasMeshOutside(Transform limb, Transform joint)
        {
            bool any = false;
            foreach (Renderer r in limb.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                any = true;
                if (!r.transform.IsChildOf(joint)) return true;
            }
            return !any;
        }

        Vector3 TumbleAbout(Vector3 rootPos, Quaternion tumble)
        {
            Vector3 centre = root.TransformPoint(restCentre);
            // Rotates rootPos about the body's rest centre, so a pitch or roll turns the body in
            // place rather than about its root node.
            return centre + tumble * (rootPos - centre);
        }

        static Transform CommonAncestor(Transform a, Transform b)
        {
            // Walks a's ancestors, a itself first; returns null when the two share none.
            for (Transform p = a; p != null; p = p.parent)
                if (b.IsChildOf(p)) return p;
            return null;
        }

        void SetupAudio()
        {
            // A null clip falls back to the built-in dance. Music not yet loaded is requested, and
            // a coroutine starts it later.
            if (clip == null) clip = DanceLibrary.Builtin;
            if (clip.Music == null)
            {
                DanceLibrary.Prefetch(danceId);
                StartCoroutine(StartMusicWhenLoaded());
                return;
            }
            StartMusic();
        }

        IEnumerator StartMusicWhenLoaded()
        {
            // Wait a frame so Setup has finished activating the dance.
            yield return null;
            float waited = 0f;
            // Gives up after eight seconds or once the dance ends. The music == null test stops a
            // second source when a restart has already started one.
            while (clip.Music == null && waited < 8f && active)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            if (clip.Music != null && active && music == null) StartMusic();
        }

        // Music joins the loop at the beat the window has reached, not from zero.
        void StartMusic()
        {
            loopLength = clip.Music.length;
            music = gameObject.AddComponent<AudioSource>();
            music.clip = clip.Music;
            music.loop = true;
            // Fully 3D sound with logarithmic falloff between 2 and 30 m and no Doppler, routed
            // through the game's master sound group when there is one.
            music.spatialBlend = 1f;
            music.rolloffMode = AudioRolloffMode.Logarithmic;
            music.minDistance = 2f;
            music.maxDistance = 30f;
            music.dopplerLevel = 0f;
            music.volume = Mathf.Clamp01(Plugin.Volume.Value);
            music.playOnAwake = false;
            if (AudioManager.instance != null) music.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            // Example: 10 s after startTime with a 3.713 s loop, playback starts at 10 - 2 × 3.713
            // = 2.574 s. The clamp holds a negative offset at 0 and keeps the time inside the
            // clip.
            float at = (float)((DanceNet.Now - startTime) % loopLength);
            music.time = Mathf.Clamp(at, 0f, loopLength - 0.01f);
            music.Play();
        }

        void LateUpdate()
        {
            if (!active) return;

            double elapsed = DanceNet.Now - startTime;
            // The hold is renewed before the end test, so it covers the final frames too.
            HoldEachFrame(elapsed);
            if (elapsed >= duration)
            {
                End();
                return;
            }
            if (clip == null) clip = DanceLibrary.Builtin;

            float loop = clip.Loop;
            // The double modulo keeps the phase in [0, loop) even when elapsed plus offset is
            // negative. Example: loop 4, elapsed 5, offset 0 and 16 frames give phase 1, a quarter
            // of the loop, so frame 4.0, f0 4, f1 5 and ft 0. Elapsed -1 gives phase 3.
            float frame = (float)(((elapsed + clip.OffsetSeconds) % loop + loop) % loop / loop) * clip.FrameCount;
            int f0 = Mathf.FloorToInt(frame) % clip.FrameCount;
            int f1 = (f0 + 1) % clip.FrameCount;
            float ft = frame - Mathf.Floor(frame);

            // Intensity up to 2 scales the body moves, while blend caps at 1 the share of each
            // limb rotation that is applied.
            float intensity = Mathf.Clamp(Plugin.Intensity.Value, 0f, 2f);
            float blend = Mathf.Clamp01(intensity);

            Vector3 up = Vector3.up;
            // fwd is the root's facing flattened onto the ground, falling back to world forward
            // when the root faces straight up or down; right completes the frame.
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(up, fwd);

            // Channels 21 to 23 are pitch, roll and surge, read only when the clip has that many
            // channels.
            float pitch = clip.Channels > 22 ? Channel(21) : 0f;
            float roll = clip.Channels > 22 ? Channel(22) : 0f;
            Quaternion tumble = Quaternion.AngleAxis(pitch, right) * Quaternion.AngleAxis(roll, fwd);
            // Past 30 degrees of pitch or roll the body counts as tumbling, which changes how the
            // floor lift below is chosen.
            bool tumbling = Mathf.Abs(Mathf.DeltaAngle(0f, pitch)) > 30f || Mathf.Abs(Mathf.DeltaAngle(0f, roll)) > 30f;
            float surge = clip.Channels > 23 ? Channel(23) * intensity : 0f;

            // Each limb uses four channels: a direction in the body frame (0–2 left arm, 4–6 right
            // arm, 8–10 left leg, 12–14 right leg) and a reach (3, 7, 11, 15).
            Vector3 dirArmL = Direction(0);
            Vector3 dirArmR = Direction(4);
            Vector3 dirLegL = Direction(8);
            Vector3 dirLegR = Direction(12);
            float reachArmL = Channel(3);
            float reachArmR = Channel(7);
            float reachLegL = Channel(11);
            float reachLegR = Channel(15);
            float twist = Channel(16) * intensity;
            float sway = Channel(17) * intensity;
            float bounce = Channel(18) * intensity;
            float nod = Channel(19) * intensity;
            float tilt = Channel(20) * intensity;
            // Body translation channels are fractions of 0.55 body heights.
            float travel = scale * 0.55f;

            // The rest-pose reset applies to enemies only. It needs the option on, a check that
            // has not failed, and a bind or prefab rest pose.
            bool reset = enemy != null && Plugin.ResetEnemyPose.Value && resetAllowed && (bindCount > 0 || prefabRest.Count > 0);

            // Start every frame from the animator's pose.
            foreach (Bone b in bones)
            {
                if (b.t == null) continue;
                // Capture first, then write the base back. This undoes last frame's dance on any
                // node the animator did not write this frame.
                Capture(b);
                b.t.localRotation = b.baseRot;
                if (b.hasPos) b.t.localPosition = b.basePos;
            }

            // The floor is measured on the animator's pose. With physics frozen on an enemy, the
            // first frame's value is kept, so the body neither sinks nor climbs over the dance.
            float floorBefore = LowestFoot();
            if (enemy != null && Plugin.FreezePhysics.Value)
            {
                if (float.IsNaN(heldFloor)) heldFloor = floorBefore;
                else floorBefore = heldFloor;
            }

            if (reset)
            {
                // Prefab rotations go first; bound bones then overwrite their own.
                foreach (RestNode n in prefabRest)
                    if (n.t != null) n.t.localRotation = n.rot;
                foreach (Bone b in bones)
                {
                    if (b.t == null || !b.hasBind) continue;
                    // Bones whose parent was not bound are recomputed every frame from the mesh's
                    // current transform, because their parent's space moves with the animator.
                    if (b.bindMeshRoot != null && b.t.parent != null)
                    {
                        Matrix4x4 m = b.t.parent.worldToLocalMatrix * b.bindMeshRoot.localToWorldMatrix * b.bindWorld;
                        Vector3 pos = m.GetColumn(3);
                        Quaternion rot = m.rotation;
                        if (Finite(pos) && Finite(rot))
                        {
                            b.bindPos = pos;
                            b.bindRot = Quaternion.Normalize(rot);
                        }
                    }
                    b.t.localRotation = b.bindRot;
                    b.t.localPosition = b.bindPos;
                }
            }

            // The first reset frame is checked against the animated body; a
            // reset that misplaces it is given up.
            if (reset && !resetChecked)
            {
                resetChecked = true;
                Bounds now = VisibleBounds();
                // Example: a rest height of 2 m and a reset height of 0.5 m give a ratio of 0.25,
                // under 0.33, so the reset is rejected. A centre shift of over two body heights
                // also rejects it.
                float ratio = now.size.y / Mathf.Max(restBounds.size.y, 0.01f);
                float moved = Vector3.Distance(now.center, restBounds.center);
                bool bad = !Finite(now.center) || !Finite(now.size) || ratio > 3f || ratio < 0.33f || moved > 2f * scale;
                string who = enemy.EnemyParent != null ? enemy.EnemyParent.enemyName : enemy.name;
                if (bad)
                {
                    resetAllowed = false;
                    Plugin.Log.LogWarning($"[Dance] {who}: rest pose reset rejected (height x{ratio:F2}, moved {moved:F2} m, {bindCount} bind bones, {prefabRest.Count} prefab nodes). Dancing on the animated pose instead.");
                    // Rejection undoes this frame's reset so the dance poses the animated body.
                    // resetAllowed stays false for the rest of the dance.
                    foreach (RestNode n in prefabRest)
                        if (n.t != null) n.t.localRotation = n.startRot;
                    foreach (Bone b in bones)
                    {
                        if (b.t == null) continue;
                        b.t.localRotation = b.baseRot;
                        if (b.hasPos) b.t.localPosition = b.basePos;
                    }
                }
                else if (Plugin.DebugLogBones.Value)
                    Plugin.Log.LogDebug($"[Dance] {who}: rest pose reset ok (height x{ratio:F2}, moved {moved:F2} m, {bindCount} bind bones, {prefabRest.Count} prefab nodes).");
            }

            // The floor after any reset, used only as the lift fallback while tumbling.
            float restFloor = LowestFoot();

            foreach (Bone b in bones)
            {
                if (b.t == null) continue;
                bool isArm = b.part == Part.ArmL || b.part == Part.ArmR;
                bool isLeg = b.part == Part.LegL || b.part == Part.LegR;
                if (isArm || isLeg)
                {
                    Vector3 dir = b.part == Part.ArmL ? dirArmL : b.part == Part.ArmR ? dirArmR : b.part == Part.LegL ? dirLegL : dirLegR;
                    float reach = b.part == Part.ArmL ? reachArmL : b.part == Part.ArmR ? reachArmR : b.part == Part.LegL ? reachLegL : reachLegR;

                    // Reach past the cap moves the whole limb out along its aim.
                    float cap = clip.Detach ? 0.6f : 1.15f;
                    // Example: reach 1.5, cap 1.15, a 0.8 m limb and blend 1 move the limb root
                    // 0.28 m along dir, then the bend uses reach 1. Position driving is switched
                    // on here, with the current position as its base, so End and RestoreBase can
                    // undo the shift.
                    if (b.depth == 0 && b.endT != null && reach > cap)
                    {
                        float length = b.joint != null
                            ? Vector3.Distance(b.t.position, b.joint.t.position) + Vector3.Distance(b.joint.t.position, EndPos(b))
                            : Vector3.Distance(b.t.position, EndPos(b));
                        if (!b.hasPos)
                        {
                            b.hasPos = true;
                            b.basePos = b.t.localPosition;
                            b.lastWrittenPos = b.t.localPosition;
                        }
                        b.t.position += dir * ((reach - cap) * length * blend);
                        reach = Mathf.Min(reach, 1f);
                    }

                    if (b.depth == 0 && b.endT != null)
                    {
                        // side points outward on the limb's own side of the body.
                        Vector3 side = b.part == Part.ArmR || b.part == Part.LegR ? right : -right;
                        Vector3 pole = fwd;
                        if (isArm)
                        {
                            // Arm pole: the elbow bends back and out by default, and more forward
                            // as the arm aims ahead or across the chest. Example: dir straight
                            // ahead gives ahead 1, across 0 and forward 0.1, so pole = 0.1 fwd +
                            // 0.5 side - 0.5 up.
                            float ahead = Vector3.Dot(dir, fwd);
                            float across = Mathf.Clamp01(-Vector3.Dot(dir, side));
                            float forward = -0.5f + 0.6f * Mathf.Max(0f, ahead) + 1.2f * across;
                            pole = fwd * forward + side * (0.5f - 0.3f * across) - up * 0.5f;
                        }

                        if (b.planted && b.kneeT != null && b.ankleT != null)
                        {
                            // Planted with a knee: move the leg so its upper
                            // joint follows the aim, then bend the knee so the
                            // foot stays where it was.
                            Vector3 foot = EndPos(b);
                            Vector3 anklePos = b.ankleT.position;
                            Vector3 kneePos = b.kneeT.position;
                            float seg1 = Vector3.Distance(kneePos, anklePos);
                            float seg2 = Vector3.Distance(foot, kneePos);
                            float total = seg1 + seg2;
                            if (total > 0.0001f && seg1 > 0.05f * total && seg2 > 0.05f * total)
                            {
                                // The upper node is shifted toward the aimed point above the foot.
                                // The two segments are then solved by the law of cosines so the
                                // knee lands between it and the foot, and the last shift puts the
                                // end exactly back on the foot.
                                Vector3 target = foot + dir * reach * total;
                                b.t.position += Vector3.Lerp(Vector3.zero, target - anklePos, blend);
                                Vector3 top = b.ankleT.position;
                                // Same span clamp as TwoBone, so an aim beyond the leg's length
                                // straightens the leg instead of failing.
                                float span = Mathf.Clamp(Vector3.Distance(foot, top), Mathf.Abs(seg1 - seg2) + 0.0001f, total - 0.0001f);
                                Vector3 axis = (foot - top).normalized;
                                Vector3 bend = pole - Vector3.Dot(pole, axis) * axis;
                                if (bend.sqrMagnitude < 1e-6f) bend = Vector3.Cross(axis, up);
                                if (bend.sqrMagnitude < 1e-6f) bend = Vector3.Cross(axis, fwd);
                                bend.Normalize();
                                float cos = Mathf.Clamp((seg1 * seg1 + span * span - seg2 * seg2) / (2f * seg1 * span), -1f, 1f);
                                float sin = Mathf.Sqrt(1f - cos * cos);
                                Vector3 kneeGoal = top + axis * (seg1 * cos) + bend * (seg1 * sin);
                                Vector3 upper = b.kneeT.position - top;
                                if (upper.sqrMagnitude > 1e-8f)
                                    b.ankleT.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(upper, kneeGoal - top), blend) * b.ankleT.rotation;
                                Vector3 kneeNow = b.kneeT.position;
                                Vector3 endNow = EndPos(b);
                                if ((endNow - kneeNow).sqrMagnitude > 1e-8f)
                                    b.kneeT.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(endNow - kneeNow, foot - kneeNow), blend) * b.kneeT.rotation;
                                b.t.position += foot - EndPos(b);
                            }
                        }
                        else if (b.planted)
                        {
                            // Planted: turn the limb about its end, which stays put.
                            Vector3 foot = EndPos(b);
                            Vector3 pivot = b.t.position;
                            float len = Vector3.Distance(foot, pivot);
                            if (Plugin.DebugLogBones.Value && !reportedPlanted)
                            {
                                reportedPlanted = true;
                                StringBuilder sb = new StringBuilder();
                                sb.Append($"[Dance] {b.part} foot-pivot geometry (pivot {b.t.name} y={pivot.y:F2}, end {b.endT.name} y={foot.y:F2}, len {len:F2}):");
                                foreach (Transform n in b.t.GetComponentsInChildren<Transform>(false))
                                {
                                    Renderer r = n.GetComponent<Renderer>();
                                    if (n.name.StartsWith("___") && r == null) continue;
                                    sb.Append(string.Format(" {0} y{1:+0.00}", n.name, n.position.y - pivot.y));
                                    if (r != null)
                                        sb.Append(string.Format("(mesh centre y{0:+0.00} top y{1:+0.00})", r.bounds.center.y - pivot.y, r.bounds.max.y - pivot.y));
                                }
                                Plugin.Log.LogDebug(sb.ToString());
                            }
                            // After the turn and the shift back, the root lies along dir from the
                            // fixed end. The magnitude of reach does not change the turn, only its
                            // sign, and zero skips it.
                            Vector3 target = foot + dir * reach * len;
                            Vector3 from = foot - pivot;
                            Vector3 to = foot - target;
                            if (from.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f)
                            {
                                Quaternion turn = Quaternion.FromToRotation(from, to);
                                b.t.rotation = Quaternion.Slerp(Quaternion.identity, turn, blend) * b.t.rotation;
                            }
                            // Moving the root by the end's drift pins the end where it was before
                            // the turn.
                            b.t.position += foot - EndPos(b);
                        }
                        else if (b.joint != null)
                        {
                            TwoBone(b, dir, reach, pole, blend, up, fwd);
                        }
                        else
                        {
                            // A limb without a joint just turns so its end points along dir.
                            Vector3 aim = EndPos(b) - b.t.position;
                            if (aim.sqrMagnitude > 1e-8f)
                            {
                                Quaternion turn = Quaternion.FromToRotation(aim.normalized, dir);
                                b.t.rotation = Quaternion.Slerp(Quaternion.identity, turn, blend) * b.t.rotation;
                            }
                        }
                    }
                }
                else if (b.part == Part.Spine)
                {
                    if (b == fallbackBody)
                    {
                        // The rigless body turns more (1.5 times the twist) and sways by rolling
                        // 60 degrees per unit instead of shifting sideways.
                        b.t.rotation = Quaternion.AngleAxis(twist * 1.5f, up) * tumble * Quaternion.AngleAxis(-sway * 60f, fwd) * b.t.rotation;
                        b.t.position = TumbleAbout(b.t.position, tumble) + up * bounce * travel + fwd * surge * travel;
                    }
                    else if (b.depth == 0)
                    {
                        b.t.rotation = Quaternion.AngleAxis(twist, up) * tumble * b.t.rotation;
                        // Only the top spine bone moves the body. The tumble turns it about the
                        // rest centre, then sway, bounce and surge shift it in the body frame.
                        b.t.position = TumbleAbout(b.t.position, tumble) + right * sway * travel + up * bounce * travel + fwd * surge * travel;
                    }
                }
                else if (b.part == Part.Head && b.depth == 0)
                {
                    // Tilt rolls the head about forward, and nod pitches it about right at half
                    // strength.
                    b.t.rotation = Quaternion.AngleAxis(tilt, fwd) * Quaternion.AngleAxis(-nod * 0.5f, right) * b.t.rotation;
                }

                // Recorded for every bone, driven or not, since all were reset to their base
                // above.
                b.lastWritten = b.t.localRotation;
                if (b.hasPos) b.lastWrittenPos = b.t.localPosition;
            }

            // Keep the feet on the floor they stood on: lift the body by what
            // the dance moved the lowest foot. While tumbling, the last upright
            // lift is kept.
            float danceFloor = LowestFoot();
            if (!float.IsNaN(floorBefore) && !float.IsNaN(danceFloor))
            {
                float lift;
                if (!tumbling)
                {
                    // Example: the lowest foot at 0.00 before the dance and -0.12 after gives a
                    // lift of 0.12 upward.
                    lift = floorBefore - danceFloor;
                    heldLift = lift;
                }
                else if (!float.IsNaN(heldLift)) lift = heldLift;
                else lift = float.IsNaN(restFloor) ? 0f : floorBefore - restFloor;

                // The lift is held to ±0.6 body heights and applied to top spine bones only.
                // lastWrittenPos is updated so Capture does not take the lifted position as a new
                // base.
                float clamped = Mathf.Clamp(lift, -0.6f * scale, 0.6f * scale);
                if (Mathf.Abs(clamped) < 5f * scale)
                {
                    foreach (Bone b in bones)
                    {
                        if (b.t == null || b.part != Part.Spine || b.depth != 0) continue;
                        b.t.position += up * clamped;
                        b.lastWrittenPos = b.t.localPosition;
                    }
                }
            }

            if (Plugin.DebugLogBones.Value && !reportedMovers && elapsed > 2.5)
            {
                reportedMovers = true;
                Plugin.Log.LogDebug($"[Dance] floors: held {floorBefore:F3}, dance {danceFloor:F3}, lift {floorBefore - danceFloor:F3} (scale {scale:F2})");
                foreach (KeyValuePair<Transform, Vector3> kv in startLocalPos)
                {
                    if (kv.Key == null) continue;
                    float moved = Vector3.Distance(kv.Key.localPosition, kv.Value);
                    if (moved > 0.01f)
                        Plugin.Log.LogDebug(string.Format("[Dance] moved {0:F3} m: {1} (bone part: {2})", moved, Path(kv.Key), Find(kv.Key)?.part.ToString() ?? "none"));
                }
            }

            // Runs last, so each piece follows the final pose of its anchor.
            foreach (Attachment a in attachments)
            {
                if (a.piece == null || a.anchor == null) continue;
                a.piece.position = a.anchor.TransformPoint(a.localPos);
                a.piece.rotation = (a.rotAnchor != null ? a.rotAnchor.rotation : a.anchor.rotation) * a.localRot;
            }

            // Interpolates linearly between the two neighbouring keyframes of a channel.
            float Channel(int ch) => Mathf.Lerp(clip.Ch(f0, ch), clip.Ch(f1, ch), ft);

            // A direction is three channels in the flattened body frame, normalised and then
            // tumbled with the body.
            Vector3 Direction(int ch) => tumble * (right * Channel(ch) + up * Channel(ch + 1) + fwd * Channel(ch + 2)).normalized;
        }

        /// <summary>
        /// Returns NaN when no top leg bone has an end, which switches the floor lift off.
        /// </summary>
        float LowestFoot()
        {
            float lowest = float.NaN;
            foreach (Bone b in bones)
            {
                if (b.endT == null || b.depth != 0) continue;
                if (b.part != Part.LegL && b.part != Part.LegR) continue;
                float y = FootPos(b).y;
                if (float.IsNaN(lowest) || y < lowest) lowest = y;
            }
            return lowest;
        }

        // Smoothly keyed value over a four-beat cycle.
        static float Key(float t, float k0, float k1, float k2, float k3)
        {
            int beat = Mathf.FloorToInt(t) & 3;
            float s = Mathf.SmoothStep(0f, 1f, t - Mathf.Floor(t));
            float from = beat == 0 ? k0 : beat == 1 ? k1 : beat == 2 ? k2 : k3;
            float to = beat == 0 ? k1 : beat == 1 ? k2 : beat == 2 ? k3 : k0;
            return Mathf.Lerp(from, to, s);
        }

        static float Pulse(float t, float centre)
        {
            float d = Mathf.Abs(Mathf.Repeat(t - centre + 2f, 4f) - 2f);
            return 1f - Mathf.SmoothStep(0f, 0.5f, d);
        }

        static Quaternion AxisRot(Transform t, Vector3 worldAxis, float degrees)
        {
            if (Mathf.Approximately(degrees, 0f)) return Quaternion.identity;
            Vector3 axis = t.parent != null ? t.parent.InverseTransformDirection(worldAxis) : worldAxis;
            return Quaternion.AngleAxis(degrees, axis);
        }

        // Take the animator's pose as the base, unless it is still what we wrote last frame.
        static void Capture(Bone bone)
        {
            // An unchanged rotation means nothing wrote the node since our last write, so the old
            // base is kept. Position uses a squared tolerance of 1e-8 (0.1 mm) rather than exact
            // equality.
            Quaternion rot = bone.t.localRotation;
            if (!bone.initialised || rot != bone.lastWritten) bone.baseRot = rot;
            if (bone.hasPos)
            {
                Vector3 pos = bone.t.localPosition;
                if (!bone.initialised || (pos - bone.lastWrittenPos).sqrMagnitude > 1e-8f) bone.basePos = pos;
            }
            bone.initialised = true;
        }

        /// <summary>
        /// Unlike RestoreBase, this restores every captured node unconditionally. It then handles
        /// attachments, rest nodes, helpers, colliders, physics and music, and finally destroys the
        /// component.
        /// </summary>
        void End()
        {
            active = false;
            ended = true;
            foreach (Bone b in bones)
            {
                if (b.t == null || !b.initialised) continue;
                b.t.localRotation = b.baseRot;
                if (b.hasPos) b.t.localPosition = b.basePos;
            }
            foreach (Attachment a in attachments)
            {
                if (a.piece == null) continue;
                a.piece.localPosition = a.basePos;
                a.piece.localRotation = a.baseRot;
            }
            foreach (RestNode n in prefabRest)
            {
                // Prefab nodes that are bones were restored above.
                if (n.t != null && Find(n.t) == null) n.t.localRotation = n.startRot;
            }
            // Removes only the helpers bound to this driver.
            foreach (DanceEarlyReset er in GetComponents<DanceEarlyReset>())
                if (er.driver == this) UnityEngine.Object.Destroy(er);
            Rearm();
            ThawPhysics();
            if (music != null) { music.Stop(); UnityEngine.Object.Destroy(music); }
            UnityEngine.Object.Destroy(this);
        }

        void OnDisable()
        {
            // Disabling only pauses the music; OnDestroy removes the source later.
            if (music != null) music.Stop();
        }

        void OnDestroy()
        {
            // Repeats End's cleanup for a component destroyed without End. Both calls do nothing
            // the second time.
            Rearm();
            ThawPhysics();
            if (music != null) UnityEngine.Object.Destroy(music);
        }
    } // class DanceDriver
} // namespace DistractionGrenade
