using BepInEx.Logging;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DistractionGrenade
{
    // The disco ball: a hovering item that makes everything inside its radius
    // dance. It gets its own radius (BallRadius), and a player who stands still
    // inside it for BallIdleSeconds dances whether they meant to or not.
    //
    // It hovers with a spring force toward a fixed height (HoverHeight) above
    // whatever floor is directly beneath it.
    public class DiscoBallItem : MonoBehaviour
    {
        // How often the ball looks for people inside it.
        private const float ScanInterval = 0.4f;
        private const float Window = 1.2f;
        private const float SpinSpeed = 70f;

        private ItemToggle toggle;
        private ItemBattery battery;
        private PhysGrabObject grab;
        private Rigidbody rb;
        private PhotonView photonView;
        private DanceVariant variant;

        private Transform ball;

        // The ball's own material instance, flashed by the facet flasher.
        private Material ballMaterial;
        private FacetFlasher facets;
        private Light glow;

        // The music is positional, so whoever stands near the ball hears it come
        // from there.
        private AudioSource music;
        private GameObject musicHost;
        private Coroutine musicWait;
        /// <summary>
        /// -1 while no music is playing.
        /// </summary>
        private int musicDanceId = -1;

        private bool on;
        private double startTime;
        private float scanTimer;
        private float kickTimer;
        private float kickLength = 1f;
        private float strobePhase;

        // Set while a tap's strobe runs, so the emission is put back once it ends.
        private bool strobing;
        private bool paused;

        // Who is inside the radius, per enemy and per player.
        //
        // An enemy that has danced for the dance duration gets a breather
        // (BallEnemyBreatherSeconds) before it can be caught again.
        //
        // A player is let go as soon as they move.
        private readonly Dictionary<int, EnemyTrack> enemies = new Dictionary<int, EnemyTrack>();
        private readonly Dictionary<int, PlayerTrack> players = new Dictionary<int, PlayerTrack>();

        // The dance the ball last ran, so a change of dance restarts the clock.
        private int lastDanceId = -1;

        private static readonly Color[] StrobeColours = new Color[]
        {
            new Color(1f, 0.2f, 0.3f),
            new Color(0.2f, 0.6f, 1f),
            new Color(1f, 0.9f, 0.2f),
            new Color(0.3f, 1f, 0.4f),
            new Color(1f, 0.3f, 0.9f),
            new Color(0.3f, 1f, 1f),
        };

        private class EnemyTrack
        {
            public double caughtAt;
            public double cooldownUntil;
            public bool dancing;
        }

        private class PlayerTrack
        {
            public Vector3 lastPos;
            public float still;
            public bool dancing;
            public bool seen;
        }

        // A tap: spins the ball up and strobes it for the given seconds.
        public void Kick(float seconds)
        {
            // kickLength is only divided by while kickTimer is above zero, so a zero-length tap
            // never divides by zero.
            kickTimer = seconds;
            kickLength = seconds;
        }

        private void Awake()
        {
            toggle = GetComponent<ItemToggle>();
            battery = GetComponent<ItemBattery>();
            grab = GetComponent<PhysGrabObject>();
            rb = GetComponent<Rigidbody>();
            photonView = GetComponent<PhotonView>();
            variant = GetComponent<DanceVariant>();
        }

        private void Start()
        {
            if (battery != null)
            {
                // BallBatterySeconds is one charge; the battery holds two.
                float life = Mathf.Max(5f, Plugin.BallBatterySeconds.Value);
                // The drain rate spreads 100 over two charges. Example: BallBatterySeconds 30
                // gives 100/60, about 1.67. The floor of 5 caps the rate at 10.
                battery.batteryDrainRate = 100f / (2f * life);
                battery.autoDrain = true;
            }

            if (toggle != null) toggle.playSound = true;

            // Without this child, the ball neither spins nor flashes, though the glow and music
            // still work.
            ball = transform.Find("Disco Mesh");
            if (ball != null)
            {
                Renderer r = ball.GetComponent<Renderer>();
                if (r != null)
                {
                    // .material rather than .sharedMaterial: a per-object copy,
                    // so flashing it leaves every other object alone.
                    ballMaterial = r.material;
                    facets = FacetFlasher.Attach(gameObject, ballMaterial);
                    facets.EnableBeams(ball, Vector3.zero, 0.5f, 12f, 12f, 8);
                }
            }

            GameObject g = new GameObject("Disco Glow");
            g.transform.SetParent(transform, false);
            glow = g.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.range = 6f;
            // Starts dark and fades in once the ball is on.
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
        }

        private void Update()
        {
            // Only the host decides state and who dances; visuals and music run on every client.
            if (SemiFunc.IsMasterClientOrSingleplayer()) HostUpdate();
            Visuals();
            MusicUpdate();
        }

        // ---- everything below runs on the host only --------------------------

        private void HostUpdate()
        {
            bool want = toggle != null && toggle.toggleState && battery != null && battery.batteryLife > 0f;

            if (want && !on)
            {
                SetState(true, DanceNet.Now);
                // The player who turned it on starts out counted as already idle.
                int who = toggle.playerTogglePhotonID;
                PlayerAvatar pa = who > 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(who) : null;
                if (pa != null)
                {
                    players[who] = new PlayerTrack { lastPos = pa.transform.position, still = Plugin.BallIdleSeconds.Value, seen = true };
                }
                // Zero makes the first scan run this same frame.
                scanTimer = 0f;
            }
            else if (!want && on)
            {
                SetState(false, 0f);
                // Puts the toggle back to off when the battery empties, so a recharge does not
                // turn the ball on again by itself.
                if (toggle != null && toggle.toggleState) toggle.ToggleItem(false, -1);
            }

            if (!on) return;
            // Refilled every frame, so the battery never drains.
            if (Plugin.InfiniteDiscoBall.Value && battery != null) battery.batteryLife = 100f;

            // A tap pauses the dance for the show, and the pause is also a RESET:
            // the clock restarts so the dance picks back up from the beginning
            // instead of from wherever the loop has got to.
            bool flashing = kickTimer > 0f;
            bool newDance = variant != null && variant.DanceId != lastDanceId;
            if (newDance) lastDanceId = variant != null ? variant.DanceId : -1;

            if (flashing && !paused)
            {
                paused = true;
                PauseEveryone();
                if (Plugin.DebugLogBones.Value) Plugin.Log.LogDebug("[Ball] show started: dancers paused.");
            }
            else if ((!flashing && paused) || (newDance && !paused))
            {
                paused = false;
                scanTimer = 0f;
                double now = DanceNet.Now;
                if (SemiFunc.IsMultiplayer() && photonView != null)
                {
                    photonView.RPC(nameof(BallStateRPC), RpcTarget.All, true, now);
                }
                else BallStateRPC(true, now);
                if (Plugin.DebugLogBones.Value) Plugin.Log.LogDebug($"[Ball] dance clock restarted (dance {lastDanceId}).");
            }

            scanTimer -= Time.deltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = ScanInterval;
                Scan();
            }
        }

        private void SetState(bool state, double start)
        {
            if (SemiFunc.IsMultiplayer() && photonView != null)
            {
                photonView.RPC(nameof(BallStateRPC), RpcTarget.All, state, start);
            }
            else BallStateRPC(state, start);

            if (battery != null) battery.BatteryToggle(state);
            if (!state) StopEveryone();
        }

        // ---- everyone ---------------------------------------------------------

        // Sent by the host to everyone when the ball turns on or off, or when its
        // dance clock restarts.
        [PunRPC]
        public void BallStateRPC(bool state, double start, PhotonMessageInfo info = default)
        {
            // In multiplayer, state only changes on an RPC the master client sent.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            on = state;
            startTime = start;
            if (battery != null) battery.batteryActive = state;
            // Every client begins loading the dance as soon as the ball turns on, ahead of the
            // music starting.
            if (state && variant != null) DanceLibrary.Prefetch(variant.DanceId);
            // Off, or a restarted clock: MusicUpdate starts the music again from the new start.
            StopMusic();
        }

        // ---- hovering (host only) --------------------------------------------

        private void FixedUpdate()
        {
            if (!on || rb == null || grab == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // No hovering while held.
            if (grab.grabbed || rb.isKinematic) return;

            // Renewed on every physics step, so the overrides hold only while this hover path
            // runs.
            grab.OverrideZeroGravity(0.1f);
            grab.OverrideDrag(1.5f, 0.1f);
            grab.OverrideAngularDrag(2f, 0.1f);

            Vector3 pos = rb.position;
            int mask = LayerMask.GetMask("Default");
            float h = Mathf.Clamp(Plugin.HoverHeight.Value, 0.3f, 4f);

            float target;
            // The ray starts a little above the body so a floor it is touching is still hit. Its
            // reach of h + 3 finds a floor well below hover height. With no floor, target stays at
            // the current height and the spring only damps.
            if (Physics.Raycast(pos + Vector3.up * 0.05f, Vector3.down, out RaycastHit floorHit, h + 3f, mask, QueryTriggerInteraction.Ignore))
            {
                target = floorHit.point.y + h;
            }
            else target = pos.y;

            // And never through a ceiling.
            if (Physics.Raycast(pos, Vector3.up, out RaycastHit ceilHit, h + 1f, mask, QueryTriggerInteraction.Ignore))
            {
                target = Mathf.Min(target, ceilHit.point.y - 0.4f);
            }

            Vector3 vel = rb.linearVelocity;
            float error = target - pos.y;
            // A spring-damper acceleration. Resting 0.5 below the target gives 0.5 × 10 = 5
            // upward. Vertical speed is damped by 4.5 and sideways drift by 2.5.
            Vector3 force = Vector3.up * (error * 10f - vel.y * 4.5f)
                          - new Vector3(vel.x, 0f, vel.z) * 2.5f;
            rb.AddForce(force, ForceMode.Acceleration);

            Vector3 up = transform.up;
            Vector3 axis = Vector3.Cross(up, Vector3.up);
            // The torque axis is zero once the ball's up matches world up, so it rights itself
            // when tilted and otherwise only has its spin damped.
            rb.AddTorque(axis * 8f - rb.angularVelocity * 2f, ForceMode.Acceleration);
        }

        // ---- the scan ----------------------------------------------------------

        private void Scan()
        {
            if (variant == null) return;
            Vector3 center = transform.position;
            // A BallRadius of zero or below falls back to the shared Radius.
            float radius = Plugin.BallRadius.Value > 0f ? Plugin.BallRadius.Value : Plugin.Radius.Value;
            double now = DanceNet.Now;
            float elapsed = (float)(now - startTime);
            // Dances shorter than 2 s are treated as 2 s.
            float dur = Mathf.Max(2f, Plugin.Duration.Value);

            var enemyIds = new List<int>();
            var playerIds = new List<int>();
            var stopEnemies = new List<int>();
            var stopPlayers = new List<int>();

            // ---- enemies ----
            // Enemies are sent no stop here; they simply stop being broadcast to.
            if (Plugin.AffectEnemies.Value && EnemyDirector.instance != null)
            {
                HashSet<int> here = new HashSet<int>();
                foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
                {
                    if (ep == null || !ep.Spawned || ep.Enemy == null) continue;
                    Enemy e = ep.Enemy;
                    Vector3 enemyPos = e.CenterTransform != null ? e.CenterTransform.position : e.transform.position;
                    if (Vector3.Distance(enemyPos, center) > radius) continue;

                    int idx = SemiFunc.EnemyGetIndex(e);
                    if (idx < 0) continue;
                    here.Add(idx);

                    if (!enemies.TryGetValue(idx, out EnemyTrack t))
                    {
                        t = new EnemyTrack { caughtAt = now };
                        enemies[idx] = t;
                    }

                    // Still on its breather: not broadcast to.
                    if (now < t.cooldownUntil) continue;

                    // The dance clock starts when the enemy is caught.
                    if (!t.dancing)
                    {
                        t.caughtAt = now;
                        t.dancing = true;
                    }

                    // Example: with a 10 s duration and a 5 s breather, an enemy caught at 0 is
                    // broadcast to until a scan at 10 s or later. It is then left alone until 15
                    // s, and after that it is caught again with a fresh clock.
                    if (Plugin.BallEnemyBreather.Value && now - t.caughtAt >= dur)
                    {
                        t.dancing = false;
                        t.cooldownUntil = now + Mathf.Max(1f, Plugin.BallEnemyBreatherSeconds.Value);
                    }
                    else enemyIds.Add(idx);
                }

                // Left the radius: forgotten once its breather is over.
                List<int> gone = new List<int>();
                foreach (KeyValuePair<int, EnemyTrack> kv in enemies)
                {
                    if (here.Contains(kv.Key)) continue;
                    // Leaving the radius ends the dance, so coming back starts a new caughtAt. The
                    // track is kept until its breather runs out, so stepping out and back in does
                    // not skip the breather.
                    if (kv.Value.dancing) { kv.Value.dancing = false; }
                    if (now >= kv.Value.cooldownUntil) gone.Add(kv.Key);
                }
                foreach (int k in gone) enemies.Remove(k);
            }

            // ---- players ----
            // Players dance once they have stood still long enough, and are stopped
            // as soon as they move or leave the radius.
            if (Plugin.AffectPlayers.Value)
            {
                // Every track is marked unseen first; any not found in range this scan is dropped
                // below, with a stop if it was dancing.
                foreach (PlayerTrack pt in players.Values) pt.seen = false;

                List<PlayerAvatar> avatars = SemiFunc.PlayerGetAllPlayerAvatarWithinRange(radius, center);
                foreach (PlayerAvatar pa in avatars)
                {
                    if (pa == null || pa.isDisabled || pa.deadSet) continue;
                    if (pa.photonView == null) continue;
                    int pid = pa.photonView.ViewID;
                    Vector3 pos = pa.transform.position;

                    if (!players.TryGetValue(pid, out PlayerTrack t))
                    {
                        t = new PlayerTrack { lastPos = pos };
                        players[pid] = t;
                    }
                    t.seen = true;

                    // Compares with the position from the previous scan, so this is movement over
                    // one 0.4 s interval, not speed in a single frame.
                    bool moved = Vector3.Distance(pos, t.lastPos) > Plugin.BallMoveThreshold.Value;
                    t.lastPos = pos;

                    if (moved)
                    {
                        t.still = 0f;
                        if (t.dancing)
                        {
                            t.dancing = false;
                            stopPlayers.Add(pid);
                        }
                        continue;
                    }

                    // Stillness is counted in scan steps, not frame time. With BallIdleSeconds at
                    // 3, a player dances on the eighth still scan, about 3.2 s in.
                    t.still += ScanInterval;
                    if (!t.dancing && t.still >= Plugin.BallIdleSeconds.Value) t.dancing = true;
                    if (t.dancing) playerIds.Add(pid);
                }

                List<int> gone = new List<int>();
                foreach (KeyValuePair<int, PlayerTrack> kv in players)
                {
                    if (kv.Value.seen) continue;
                    // A player who left the radius, died or was disabled is no longer in the
                    // avatar list, so they are stopped and forgotten here.
                    if (kv.Value.dancing) { stopPlayers.Add(kv.Key); }
                    gone.Add(kv.Key);
                }
                foreach (int k in gone) players.Remove(k);
            }

            // Stops go out ahead of this scan's own broadcast.
            if (stopEnemies.Count > 0 || stopPlayers.Count > 0)
            {
                DanceNet.BroadcastStop(stopEnemies.ToArray(), stopPlayers.ToArray());
            }

            // While paused, tracking goes on but nothing is broadcast, so idle times and breathers
            // keep counting.
            if (paused) return;
            if (enemyIds.Count > 0 || playerIds.Count > 0)
            {
                // Each ball sends its own dance and start time.
                DanceNet.Broadcast(elapsed + Window, enemyIds.ToArray(), playerIds.ToArray(), variant.DanceId, DanceNet.FlagSoft | DanceNet.FlagSilent, startTime);
            }
        }

        /// <summary>
        /// Only a stop is sent; the tracks and their dancing flags are kept, so after the pause the
        /// same dancers are broadcast again without having to go idle again.
        /// </summary>
        private void PauseEveryone()
        {
            var e = new List<int>();
            var p = new List<int>();
            foreach (KeyValuePair<int, EnemyTrack> kv in enemies) if (kv.Value.dancing) e.Add(kv.Key);
            foreach (KeyValuePair<int, PlayerTrack> kv in players) if (kv.Value.dancing) p.Add(kv.Key);
            if (e.Count > 0 || p.Count > 0) DanceNet.BroadcastStop(e.ToArray(), p.ToArray());
        }

        // The ball stops: everyone it is still holding is sent back.
        private void StopEveryone()
        {
            var e = new List<int>();
            var p = new List<int>();
            foreach (KeyValuePair<int, EnemyTrack> kv in enemies) if (kv.Value.dancing) e.Add(kv.Key);
            foreach (KeyValuePair<int, PlayerTrack> kv in players) if (kv.Value.dancing) p.Add(kv.Key);
            // The ids are collected before the clear, because the stop is built from them.
            enemies.Clear();
            players.Clear();
            if (e.Count > 0 || p.Count > 0) DanceNet.BroadcastStop(e.ToArray(), p.ToArray());
        }

        // ---- visuals + music (every client) -----------------------------------

        private bool lastOn;

        private void Visuals()
        {
            // It spins while on, and a tap adds a wind-up on top of that which
            // dies away as the tap runs out.
            if (ball != null)
            {
                float spin = (on ? SpinSpeed : 0f) * Time.deltaTime;
                // The wind-up is 700 deg/s scaled by the share of the tap left: 770 deg/s in total
                // at the tap, 420 halfway through, back to 70 at the end.
                if (kickTimer > 0f) spin += 700f * Mathf.Clamp01(kickTimer / kickLength) * Time.deltaTime;
                ball.Rotate(0f, spin, 0f, Space.Self);
            }

            // ---- the tap ----
            if (kickTimer > 0f)
            {
                kickTimer -= Time.deltaTime;
                float p = 1f - Mathf.Clamp01(kickTimer / kickLength);   // 0 at the tap, 1 at the end

                // The strobe is EASED: it slows down toward the end of the tap.
                strobePhase += Time.deltaTime * Mathf.Lerp(16f, 3f, p * p);
                // strobePhase is never reset, so each tap picks up the colour cycle where the last
                // one stopped.
                Color c = StrobeColours[Mathf.FloorToInt(strobePhase) % StrobeColours.Length];

                if (facets != null)
                {
                    facets.Flashing = true;
                    facets.Tint = c;
                    facets.Interval = 0.05f;
                    facets.PerFlash = 8;
                    facets.Fade = 0.5f;
                }
                if (ballMaterial != null && ballMaterial.HasProperty("_EmissionColor"))
                    ballMaterial.SetColor("_EmissionColor", Color.white * 2.2f);
                if (glow != null) glow.intensity = 0f;
                strobing = true;
                // Returning here skips the steady-state path, so lastOn is left untouched until
                // the strobe ends.
                return;
            }

            // The strobe has ended: put the emission back to match the state.
            if (strobing)
            {
                strobing = false;
                if (ballMaterial != null && ballMaterial.HasProperty("_EmissionColor"))
                    ballMaterial.SetColor("_EmissionColor", on ? Color.white * 1.8f : Color.black);
            }

            if (facets != null)
            {
                facets.Flashing = on;
                facets.Tint = null;
                facets.Interval = 0.1f;
                facets.PerFlash = 6;
                facets.Fade = 0.45f;
            }

            // The emission only changes when the state does, and '_EMISSION' needs
            // enabling or the colour is ignored.
            if (ballMaterial != null && ballMaterial.HasProperty("_EmissionColor")
                && on != lastOn)
            {
                ballMaterial.EnableKeyword("_EMISSION");
                ballMaterial.SetColor("_EmissionColor", on ? Color.white * 1.8f : Color.black);
            }
            lastOn = on;

            if (glow != null)
            {
                // Fades at 6 per second, so going from 0 to 1.5 takes 0.25 s.
                glow.intensity = Mathf.MoveTowards(glow.intensity, on ? 1.5f : 0f, 6f * Time.deltaTime);
                if (glow.intensity > 0.01f)
                {
                    glow.color = Color.HSVToRGB(Mathf.Repeat(Time.time * 0.4f, 1f), 0.6f, 1f);
                }
            }
        }

        private void MusicUpdate()
        {
            if (!on || variant == null)
            {
                if (music != null && music.isPlaying && !on) StopMusic();
                return;
            }

            // No music during a tap; it starts again with the restarted dance.
            if (kickTimer > 0f)
            {
                if (music != null) StopMusic();
                return;
            }

            int id = variant.DanceId;
            // Already playing this dance's music.
            if (music != null && musicDanceId == id) return;

            DanceClip clip = DanceLibrary.Get(id);
            if (clip == null) return;

            if (clip.Music == null)
            {
                // Not loaded yet: ask for it and wait.
                DanceLibrary.Prefetch(id);
                // Only one wait runs at a time. MusicUpdate keeps returning here until the clip
                // arrives.
                if (musicWait is null) musicWait = StartCoroutine(WaitForMusic(id));
                return;
            }

            StartMusic(clip, id);
        }

        private IEnumerator WaitForMusic(int id)
        {
            float waited = 0f;
            DanceClip clip = DanceLibrary.Get(id);
            // Gives up after about 8 s, or as soon as the ball is switched off.
            while (clip != null && clip.Music == null && waited < 8f && on)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            musicWait = null;
            // Checked again after the wait, since the ball may have turned off or changed dance
            // meanwhile.
            if (clip != null && clip.Music != null && on && variant != null && variant.DanceId == id)
            {
                StartMusic(clip, id);
            }
        }

        // From startTime, not from zero - so the music is where the dance clock is.
        private void StartMusic(DanceClip clip, int id)
        {
            StopMusic();

            if (musicHost == null)
            {
                musicHost = new GameObject("Disco Music");
                musicHost.transform.SetParent(transform, false);
            }
            // A fresh AudioSource each time, destroyed in StopMusic; the host object itself is
            // reused.
            music = musicHost.AddComponent<AudioSource>();
            music.clip = clip.Music;
            music.loop = true;
            music.spatialBlend = 1f;
            music.rolloffMode = AudioRolloffMode.Logarithmic;
            music.minDistance = 3f;
            music.maxDistance = 35f;
            // Carrying or tossing the ball does not bend the pitch.
            music.dopplerLevel = 0f;
            music.volume = Mathf.Clamp01(Plugin.Volume.Value);
            music.playOnAwake = false;
            // Routed through the game's own sound mixer group.
            if (AudioManager.instance != null) music.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;

            float len = clip.Music.length;
            // Wraps the offset into 0..len even when a client's clock is behind startTime: with
            // the clock 1.5 s short of the start and len 120, -1.5 % 120 gives -1.5, and adding
            // 120 gives 118.5.
            float into = (float)((((DanceNet.Now - startTime) % len) + len) % len);
            // Keeps the seek point just inside the clip, since a time equal to its length is past
            // the end.
            music.time = Mathf.Clamp(into, 0f, len - 0.01f);
            music.Play();

            musicDanceId = id;
        }

        private void StopMusic()
        {
            if (music != null)
            {
                music.Stop();
                Destroy(music);
                music = null;
            }
            // -1 means no music is playing, so the next MusicUpdate starts the current dance's
            // music.
            musicDanceId = -1;
        }

        private void OnDestroy()
        {
            // Only the host sends stops; clients only silence their own music.
            if (on && SemiFunc.IsMasterClientOrSingleplayer()) StopEveryone();
            StopMusic();
        }
    }
}
