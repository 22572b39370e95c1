// Stand-in for the game's item types (the game can't be had here): item assets, attributes, a toggle a player flips,
// a battery that drains while active, grab state with physics overrides, the zero-gravity orb and sounds.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class Value : ScriptableObject { public float valueMin, valueMax; }

public class ColorPresets : ScriptableObject { public Color colorMain, colorLight, colorDark; }

public class Item : ScriptableObject
{
    public string itemName, itemNameLocalized, description;
    public Value value;
    public ColorPresets colorPreset;
}

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 1f, Pitch = 1f, PitchRandom, SpatialBlend = 1f;

    // A one-shot source at the place, routed to the game's sound group, removed when the clip is over.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        if (clip == null) return null;
        var go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        var s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = Volume * volumeMultiplier;
        s.pitch = Mathf.Max(0.05f, Pitch + UnityEngine.Random.Range(-PitchRandom, PitchRandom));
        s.spatialBlend = SpatialBlend;
        if (AudioManager.instance != null) s.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        s.Play();
        UnityEngine.Object.Destroy(go, clip.length / s.pitch + 0.1f);
        return s;
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    void Awake() => instance = this;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName, cachedItemName;

    void Start()
    {
        if (string.IsNullOrEmpty(itemName) && item != null) itemName = item.itemName;
        if (string.IsNullOrEmpty(cachedItemName)) cachedItemName = itemName;
    }
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState, playSound, disabled;
    public int playerTogglePhotonID;
    PhotonView photonView;

    void Awake() => photonView = GetComponent<PhotonView>();

    // What a player flipping the item calls (player = that player's photon view id, -1 for none).
    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled) return;
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC(nameof(ToggleItemRPC), RpcTarget.All, toggle, player);
        else ToggleItemRPC(toggle, player);
    }

    [PunRPC]
    public void ToggleItemRPC(bool toggle, int player, PhotonMessageInfo info = default)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f, batteryDrainRate = 1f;
    public bool autoDrain, batteryActive;
    public int batteryBars = 6;

    public void BatteryToggle(bool on) => batteryActive = on;
    public void Drain(float amount) => batteryLife = Mathf.Clamp(batteryLife - amount, 0f, 100f);

    void Update()
    {
        if (batteryActive && autoDrain && SemiFunc.IsMasterClientOrSingleplayer()) Drain(batteryDrainRate * Time.deltaTime);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    internal static readonly List<PhysGrabObject> all = new List<PhysGrabObject>();
    /// <summary>Held by anyone / by the local player (set by PhysGrabber.Grab, or by a test).</summary>
    public bool grabbed, grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;
    public float overrideZeroGravityTimer, overrideDragTimer, overrideAngularDragTimer, overrideDrag, overrideAngularDrag;
    bool baseGravity = true;
    float baseDrag, baseAngularDrag;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (rb != null) { baseGravity = rb.useGravity; baseDrag = rb.linearDamping; baseAngularDrag = rb.angularDamping; }
    }
    void OnEnable() { if (!all.Contains(this)) all.Add(this); }
    void OnDisable() => all.Remove(this);

    public void OverrideZeroGravity(float time = 0.1f) { overrideZeroGravityTimer = time; Apply(); }
    public void OverrideDrag(float value, float time = 0.1f) { overrideDrag = value; overrideDragTimer = time; Apply(); }
    public void OverrideAngularDrag(float value, float time = 0.1f) { overrideAngularDrag = value; overrideAngularDragTimer = time; Apply(); }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        overrideZeroGravityTimer = Mathf.Max(0f, overrideZeroGravityTimer - dt);
        overrideDragTimer = Mathf.Max(0f, overrideDragTimer - dt);
        overrideAngularDragTimer = Mathf.Max(0f, overrideAngularDragTimer - dt);
        Apply();
    }

    void Apply()
    {
        if (rb == null) return;
        rb.useGravity = overrideZeroGravityTimer > 0f ? false : baseGravity;
        rb.linearDamping = overrideDragTimer > 0f ? overrideDrag : baseDrag;
        rb.angularDamping = overrideAngularDragTimer > 0f ? overrideAngularDrag : baseAngularDrag;
    }
}

public class ItemLight : MonoBehaviour
{
    public List<MeshRenderer> meshRenderers = new List<MeshRenderer>();
}

// The orb: on while its toggle is on and its battery holds charge.
public class ItemOrb : MonoBehaviour
{
    public float orbRadius = 1.5f;
    public bool itemActive;
    ItemToggle toggle;
    ItemBattery battery;

    void Awake() { toggle = GetComponent<ItemToggle>(); battery = GetComponent<ItemBattery>(); }

    void Update()
    {
        itemActive = toggle != null && toggle.toggleState && (battery == null || battery.batteryLife > 0f);
        if (battery != null) battery.batteryActive = itemActive;
        if (toggle != null && toggle.toggleState && !itemActive && SemiFunc.IsMasterClientOrSingleplayer()) toggle.ToggleItem(false);
    }
}

// While the orb is on, everything grabbable within its radius floats.
public class ItemOrbZeroGravity : MonoBehaviour
{
    ItemOrb orb;
    void Awake() => orb = GetComponent<ItemOrb>();

    void Update()
    {
        if (orb == null || !orb.itemActive) return;
        foreach (PhysGrabObject o in all())
            if (o != null && o.gameObject != gameObject && Vector3.Distance(o.transform.position, transform.position) <= orb.orbRadius)
                o.OverrideZeroGravity(0.1f);
    }

    static PhysGrabObject[] all() => PhysGrabObject.all.ToArray();
}
