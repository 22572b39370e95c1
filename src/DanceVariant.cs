/*
 * Keeps the dance an item carries the same on every client and shows changes to it. The master or
 * singleplayer picks ids and pushes them, with the host's choose setting, through the buffered
 * SetDanceRPC. Other clients only ask the master, by RPC, to scramble or to apply a menu choice.
 * SetDanceRPC stores the id and prefetches it. When an existing id changes it plays a reroll or
 * chosen show; otherwise it just writes the item name. The static All list registers live items so
 * NearestGun can find disco guns, and Start also swaps a gun's shot sound.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace DistractionGrenade;

// Dance mode: the grenade dances, or the gun fires a disco ball that does.
// Picks a dance ONCE, right here on the master client, and the RPC carries the
// resulting id, so two clients can never settle on different dances.
public class DanceVariant : MonoBehaviour
{
    /// <summary>
    /// -1 means no dance assigned yet; Start then asks the master to pick one.
    /// </summary>
    public int DanceId = -1;
    /// <summary>
    /// Appended after the dance name to form the displayed item name, e.g. a dance named "Twist"
    /// shows as "Twist Grenade".
    /// </summary>
    public string Suffix = "Grenade";
    public bool ChooseMode;

    private PhotonView photonView;
    private ItemAttributes attributes;
    private PhysGrabObject grab;
    private float scrambleCooldown;
    /// <summary>
    /// Holds the running show coroutine so a newer show can stop it first.
    /// </summary>
    private Coroutine showing;

    /// <summary>
    /// Length of the reroll show, also the kick and gun-panel length passed to it.
    /// </summary>
    private const float RerollSeconds = 1.76f;

    // Every dance item alive, myself included.
    internal static readonly List<DanceVariant> All = new();

    internal bool HeldLocal => grab != null && grab.grabbedLocal;

    private void Awake()
    {
        // Registered in Awake and removed in OnDestroy, so All tracks the items that currently
        // exist.
        All.Add(this);
        photonView = GetComponent<PhotonView>();
        attributes = GetComponent<ItemAttributes>();
        grab = GetComponent<PhysGrabObject>();
    }

    private void OnDestroy() => All.Remove(this);

    private static readonly Color[] StrobeColours =
    {
        new Color(1f, 0.2f, 0.3f), new Color(0.2f, 0.6f, 1f), new Color(1f, 0.9f, 0.2f),
        new Color(0.3f, 1f, 0.4f), new Color(1f, 0.3f, 0.9f), new Color(0.3f, 1f, 1f)
    };

    private void Start()
    {
        var gun = GetComponent<ItemGun>();
        if (gun != null && Plugin.ShootClip != null)
        {
            // Replace the shot sound on both the local and the global field.
            foreach (Sound sound in new[] { gun.soundShoot, gun.soundShootGlobal })
            {
                if (sound == null) continue;
                sound.Sounds = new[] { Plugin.ShootClip };
                sound.PitchRandom = 0.08f;
            }
        }
        // An id already set is kept, and only the master or singleplayer picks; other clients wait
        // for SetDanceRPC.
        if (DanceId >= 0) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        SendDance(DanceLibrary.PickRandom(), chosen: false);
    }

    private void SendDance(int id, bool chosen)
    {
        // Choose mode follows the sender's setting and travels with the id, so clients agree on
        // it.
        bool choose = Plugin.ChooseDance != null && Plugin.ChooseDance.Value;
        if (SemiFunc.IsMultiplayer() && photonView != null)
        {
            // AllBuffered also delivers the call to players who join later.
            photonView.RPC(nameof(SetDanceRPC), RpcTarget.AllBuffered, id, choose, chosen);
        }
        else
        {
            SetDanceRPC(id, choose, chosen);
        }
    }

    // Any client may ask; the master clients' choice is binding.
    public void Choose(int id)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            ChooseRPC(id);
            return;
        }
        // Non-master clients can't assign ids; the request goes to the master, which validates it
        // in ChooseRPC.
        if (photonView != null) photonView.RPC(nameof(ChooseRPC), RpcTarget.MasterClient, id);
    }

    [PunRPC]
    public void ChooseRPC(int id, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Only when the host's setting allows choosing.
        if (Plugin.ChooseDance == null || !Plugin.ChooseDance.Value) return;
        // Picking the current dance, or an id outside the allowed set, is ignored.
        if (id == DanceId || !DanceLibrary.Allowed().Contains(id)) return;
        SendDance(id, chosen: true);
    }

    private void Update()
    {
        // The cooldown counts down even while the item isn't held; 0.4 s between presses debounces
        // the key.
        if (scrambleCooldown > 0f) scrambleCooldown -= Time.deltaTime;
        if (grab == null || !grab.grabbedLocal) return;
        if (scrambleCooldown > 0f) return;
        if (DanceMenu.IsOpen) return;
        if (!Plugin.ScramblePressed()) return;
        scrambleCooldown = 0.4f;
        // Choosing is the point in this mode, so it preempts scrambling.
        if (ChooseMode)
        {
            DanceMenu.Open(this);
            return;
        }
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            Scramble();
        }
        else if (photonView != null)
        {
            photonView.RPC(nameof(ScrambleRPC), RpcTarget.MasterClient);
        }
    }

    [PunRPC]
    public void ScrambleRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        Scramble();
    }

    private void Scramble()
    {
        int id = DanceLibrary.PickRandom();
        if (DanceLibrary.Count > 1)
        {
            // With more than one dance, up to 8 rerolls try to avoid repeating the current one;
            // after that the repeat is accepted.
            for (int attempt = 0; attempt < 8 && id == DanceId; attempt++)
                id = DanceLibrary.PickRandom();
        }
        SendDance(id, chosen: false);
    }

    [PunRPC]
    public void SetDanceRPC(int id, bool chooseMode, bool chosen, PhotonMessageInfo info = default)
    {
        // Rolling is true only when a previous id existed and changes: going from -1 to 3, or
        // receiving the same id again, only updates the name.
        bool rolling = DanceId >= 0 && DanceId != id;
        DanceId = id;
        ChooseMode = chooseMode;
        DanceLibrary.Prefetch(id);
        if (rolling)
        {
            // A running show is stopped first so two shows don't write the name at once.
            if (showing != null) StopCoroutine(showing);
            showing = StartCoroutine(chosen ? ChosenShow() : RerollShow());
        }
        else
        {
            StartCoroutine(ApplyName());
        }
    }

    // A short announcement of the chosen dance: the item kicks or the gun flashes
    // its panels, a sting plays, and the name is updated.
    private IEnumerator ChosenShow()
    {
        var grenade = GetComponent<DistractionGrenadeItem>();
        var disco = GetComponent<DiscoBallItem>();
        if (grenade != null) grenade.Kick(0.8f);
        else if (disco != null) disco.Kick(0.8f);
        else StartCoroutine(GunPanels(0.8f));
        PlayOnce(Plugin.StingClip != null ? Plugin.StingClip : Plugin.ShuffleClip, 0.6f, 1f);
        yield return ApplyName();
        showing = null;
    }

    // Scrambling shows the shuffle: the name skips through every routine with the
    // shuffle sound under it, slowing to a stop on the new dance.
    private IEnumerator RerollShow()
    {
        var grenade = GetComponent<DistractionGrenadeItem>();
        var disco = GetComponent<DiscoBallItem>();
        if (grenade != null) grenade.Kick(RerollSeconds);
        else if (disco != null) disco.Kick(RerollSeconds);
        else StartCoroutine(GunPanels(RerollSeconds));
        PlayOnce(Plugin.ShuffleClip, 0.6f, 1f);
        const float minInterval = 0.06f;
        const float maxInterval = 0.35f;
        float t = 0f;
        float next = 0f;
        // The name changes fast at first and slows quadratically: intervals are 0.06 s at the
        // start, about 0.13 s halfway and near 0.35 s at the end.
        while (t < RerollSeconds)
        {
            if (t >= next && attributes != null && DanceLibrary.Count > 0)
            {
                // Names shown during the shuffle are random and may repeat; only the final one is
                // the real dance.
                string shown = DanceLibrary.Clips[Random.Range(0, DanceLibrary.Count)].Name + " " + Suffix;
                attributes.itemName = shown;
                attributes.cachedItemName = shown;
                float f = t / RerollSeconds;
                next = t + Mathf.Lerp(minInterval, maxInterval, f * f);
            }
            t += Time.deltaTime;
            yield return null;
        }
        // After the shuffle the name settles on the actual DanceId.
        DanceClip chosen = DanceLibrary.Get(DanceId);
        if (attributes != null && chosen != null)
        {
            string name = chosen.Name + " " + Suffix;
            attributes.itemName = name;
            attributes.cachedItemName = name;
        }
        showing = null;
    }

    private IEnumerator ApplyName()
    {
        // Waits one frame, so the name is written on the frame after the RPC.
        yield return null;
        DanceClip clip = DanceLibrary.Get(DanceId);
        if (attributes == null || clip == null) yield break;
        string itemName = clip.Name + " " + Suffix;
        attributes.itemName = itemName;
        attributes.cachedItemName = itemName;
    }

    // Strobes the gun's facet panels through the colours, slowing down over time
    private IEnumerator GunPanels(float seconds)
    {
        var facets = GetComponentInChildren<GunFacets>();
        if (facets == null || facets.Facets == null) yield break;
        var flasher = facets.Facets;
        flasher.Flashing = true;
        flasher.PerFlash = 8;
        flasher.Fade = 0.5f;
        float t = 0f;
        float phase = 0f;
        while (t < seconds)
        {
            float f = t / seconds;
            // Colour steps slow from 16 to 3 per second; the integer part of phase cycles through
            // the six strobe colours.
            phase += Time.deltaTime * Mathf.Lerp(16f, 3f, f * f);
            flasher.Tint = StrobeColours[Mathf.FloorToInt(phase) % StrobeColours.Length];
            flasher.Interval = Mathf.Lerp(0.05f, 0.12f, f);
            t += Time.deltaTime;
            yield return null;
        }
        flasher.Flashing = false;
    }

    // A coloured strobe light at the barrel that fades out over the given time.
    private IEnumerator GunStrobe(float seconds = 1.2f)
    {
        var gun = GetComponent<ItemGun>();
        var anchor = gun != null && gun.gunMuzzle != null ? gun.gunMuzzle : transform;
        var go = new GameObject("Scramble Strobe");
        go.transform.SetParent(anchor, false);
        go.transform.localPosition = new Vector3(0f, 0.06f, -0.03f);
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 3f;
        light.intensity = 4f;
        light.shadows = LightShadows.None;
        float t = 0f;
        float phase = 0f;
        while (t < seconds && go != null)
        {
            float f = t / seconds;
            phase += Time.deltaTime * Mathf.Lerp(16f, 3f, f * f);
            light.color = StrobeColours[Mathf.FloorToInt(phase) % StrobeColours.Length];
            light.intensity = 4f * Mathf.Clamp01((seconds - t) * 2f);
            t += Time.deltaTime;
            yield return null;
        }
        if (go != null) Destroy(go);
    }

    // A one-shot 3D sound on this object, routed to the master sound group
    private void PlayOnce(AudioClip clip, float volume, float pitch)
    {
        if (clip == null) return;
        var go = new GameObject("Disco Sound");
        go.transform.SetParent(transform, false);
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.minDistance = 1.5f;
        source.maxDistance = 16f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.volume = volume;
        source.pitch = pitch;
        if (AudioManager.instance != null)
            source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        source.Play();
        // The temporary object outlives the clip by half a second; a 2 s clip at pitch 1 is
        // destroyed after 2.5 s.
        Destroy(go, clip.length / pitch + 0.5f);
    }

    internal DanceClip Clip => DanceLibrary.Get(DanceId);

    // The disco gun whose muzzle is nearest to here, if any is within range.
    public static DanceVariant NearestGun(Vector3 position, float maxDistance)
    {
        DanceVariant best = null;
        // Starting from maxDistance means only guns strictly closer than the limit can be
        // returned, and null when none is.
        float bestDistance = maxDistance;
        foreach (DanceVariant candidate in All)
        {
            // Skips entries whose Unity object has already been destroyed.
            if (candidate == null) continue;
            ItemGun gun = candidate.GetComponent<ItemGun>();
            if (gun == null || gun.gunMuzzle == null) continue;
            float d = Vector3.Distance(gun.gunMuzzle.position, position);
            if (d < bestDistance) { bestDistance = d; best = candidate; }
        }
        return best;
    }
}
