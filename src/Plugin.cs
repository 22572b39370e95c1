using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace DistractionGrenade;

// The start: binds the settings, loads the sounds and the dance library, hooks the dance
// events and builds the three items (grenade first: its look makes the mirror-ball material
// and the confetti template the other two use).
[BepInPlugin("DistractionGrenade", "Distraction Grenade", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    // Dances
    internal static ConfigEntry<string> AllowedDances;
    internal static ConfigEntry<bool> ChooseDance;
    internal static ConfigEntry<KeyCode> ScrambleKey;

    // Grenade
    internal static ConfigEntry<float> Radius;
    internal static ConfigEntry<float> Duration;
    internal static ConfigEntry<float> ConfettiSpread;
    internal static ConfigEntry<bool> AffectEnemies;
    internal static ConfigEntry<bool> AffectPlayers;

    // Dancing
    internal static ConfigEntry<float> Volume;
    internal static ConfigEntry<float> Intensity;
    internal static ConfigEntry<float> ClipOffsetBeats;
    internal static ConfigEntry<bool> FreezePhysics;
    internal static ConfigEntry<bool> RigidRestPose;
    internal static ConfigEntry<bool> ResetEnemyPose;
    internal static ConfigEntry<bool> DebugLogBones;

    // Disco Ball
    internal static ConfigEntry<float> HoverHeight;
    internal static ConfigEntry<float> BallRadius;
    internal static ConfigEntry<float> BallIdleSeconds;
    internal static ConfigEntry<float> BallMoveThreshold;
    internal static ConfigEntry<float> BallBatterySeconds;
    internal static ConfigEntry<bool> BallEnemyBreather;
    internal static ConfigEntry<float> BallEnemyBreatherSeconds;
    internal static ConfigEntry<bool> InfiniteDiscoBall;
    internal static ConfigEntry<int> BallPriceMin;
    internal static ConfigEntry<int> BallPriceMax;

    // Disco Gun
    internal static ConfigEntry<int> GunPriceMin;
    internal static ConfigEntry<int> GunPriceMax;
    internal static ConfigEntry<int> GunExtraShots;
    internal static ConfigEntry<bool> GunStickminLook;

    // Sounds from <plugin folder>/sounds; null until loaded, or when the file is missing.
    internal static AudioClip ShootClip;
    internal static AudioClip StingClip;
    internal static AudioClip ShuffleClip;
    internal static AudioClip DanceClip;

    // True on the frame the scramble key goes down.
    internal static bool ScramblePressed()
    {
        return ScrambleKey != null && ScrambleKey.Value != KeyCode.None && Input.GetKeyDown(ScrambleKey.Value);
    }

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        BindSettings();

        string folder = Path.GetDirectoryName(Info.Location);
        StartCoroutine(LoadSound(folder, "shoot", clip => ShootClip = clip));
        StartCoroutine(LoadSound(folder, "sting", clip => StingClip = clip));
        StartCoroutine(LoadSound(folder, "shuffle", clip => ShuffleClip = clip));
        StartCoroutine(LoadSound(folder, "dance", clip => DanceClip = clip));

        DanceLibrary.Load(folder);
        DanceNet.Init();

        // Grenade first; a failure is logged by its builder and the next is still tried.
        Build("Distraction Grenade", GrenadeItemBuilder.TryBuildFromPrefabPath);
        Build("Disco Ball", BallItemBuilder.TryBuildFromPrefabPath);
        Build("Disco Gun", GunItemBuilder.TryBuildFromPrefabPath);
    }

    private static void Build(string what, Func<bool> builder)
    {
        try
        {
            builder();
        }
        catch (Exception ex)
        {
            Log.LogError($"Could not build the {what}: {ex}");
        }
    }

    private void BindSettings()
    {
        AllowedDances = Config.Bind("Dances", "Allowed", "all",
            "Dances the items may get: \"all\", or a comma-separated list of dance keys or names.");
        ChooseDance = Config.Bind("Dances", "ChooseDance", false,
            "The scramble key opens a menu to choose the held item's dance instead of rolling a random one.");
        ScrambleKey = Config.Bind("Dances", "ScrambleKey", KeyCode.G,
            "Key that rerolls (or, with ChooseDance, chooses) the dance of the item you hold.");

        Radius = Config.Bind("Grenade", "Radius", 6f, "Metres around the grenade within which enemies and players dance.");
        Duration = Config.Bind("Grenade", "Duration", 10f, "Seconds a grenade or a Disco Gun shot makes its targets dance.");
        ConfettiSpread = Config.Bind("Grenade", "ConfettiSpread", 0.5f, "How far the confetti flies, as a share of Radius.");
        AffectEnemies = Config.Bind("Grenade", "AffectEnemies", true, "Enemies dance.");
        AffectPlayers = Config.Bind("Grenade", "AffectPlayers", true, "Players dance.");

        Volume = Config.Bind("Dancing", "Volume", 0.6f, "Volume of the dance music, 0 to 1.");
        Intensity = Config.Bind("Dancing", "Intensity", 1f, "How big the dance moves are, 0 to 2.");
        ClipOffsetBeats = Config.Bind("Dancing", "ClipOffsetBeats", 0f, "Shifts the built-in dance against its music, in beats.");
        FreezePhysics = Config.Bind("Dancing", "FreezePhysics", true, "Hold a dancing enemy's body still (kinematic) while it dances.");
        RigidRestPose = Config.Bind("Dancing", "RigidRestPose", true, "Take a rigid enemy's rest pose from its prefab.");
        ResetEnemyPose = Config.Bind("Dancing", "ResetEnemyPose", true, "Dance from the enemy's rest pose rather than its animated one.");
        DebugLogBones = Config.Bind("Dancing", "DebugLogBones", false, "Log how each body's bones were found and driven.");

        HoverHeight = Config.Bind("Disco Ball", "HoverHeight", 1.6f, "Metres the switched-on ball hovers above the floor.");
        BallRadius = Config.Bind("Disco Ball", "Radius", 4f, "Metres around the ball within which things dance; 0 uses the grenade's Radius.");
        BallIdleSeconds = Config.Bind("Disco Ball", "IdleSeconds", 3f, "Seconds a player must stand still under the ball before dancing.");
        BallMoveThreshold = Config.Bind("Disco Ball", "MoveThreshold", 0.15f, "Metres a player may move between checks and still count as standing still.");
        BallBatterySeconds = Config.Bind("Disco Ball", "BatterySeconds", 60f, "Seconds of dancing per battery charge.");
        BallEnemyBreather = Config.Bind("Disco Ball", "EnemyBreather", true, "Let an enemy go for a while after it has danced for Duration.");
        BallEnemyBreatherSeconds = Config.Bind("Disco Ball", "EnemyBreatherSeconds", 5f, "Seconds of that breather.");
        InfiniteDiscoBall = Config.Bind("Disco Ball", "InfiniteBattery", false, "The ball's battery never runs down.");
        BallPriceMin = Config.Bind("Disco Ball", "PriceMin", 0, "Lowest shop price; 0 keeps the anti-gravity orb's price.");
        BallPriceMax = Config.Bind("Disco Ball", "PriceMax", 0, "Highest shop price; 0 keeps the anti-gravity orb's price.");

        GunPriceMin = Config.Bind("Disco Gun", "PriceMin", 0, "Lowest shop price; 0 keeps the tranquilizer gun's price.");
        GunPriceMax = Config.Bind("Disco Gun", "PriceMax", 0, "Highest shop price; 0 keeps the tranquilizer gun's price.");
        GunExtraShots = Config.Bind("Disco Gun", "ExtraShots", 2, "Shots per battery on top of the tranquilizer gun's own.");
        GunStickminLook = Config.Bind("Disco Gun", "StickminLook", true, "Give the gun its own cartoon hull with glowing panels.");
    }

    // Loads <folder>/sounds/<name>.ogg; a missing or unreadable file leaves the clip null.
    private static IEnumerator LoadSound(string folder, string name, Action<AudioClip> set)
    {
        string path = Path.Combine(Path.Combine(folder, "sounds"), name + ".ogg");
        if (!File.Exists(path))
        {
            Log.LogWarning("No sound \"" + name + "\" at " + path + ".");
            yield break;
        }
        string uri = "file:///" + path.Replace("\\", "/");
        using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
        {
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Log.LogWarning("Could not load sound \"" + name + "\": " + req.error);
                yield break;
            }
            AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null) yield break;
            clip.name = "Disco " + name;
            set(clip);
        }
    }
}
