// Stand-in for the game's level and vanilla content (the game can't be had here): Boot builds the item prefabs that
// the builders load from Resources, a floor, the camera, HUD, directors and the local player; SpawnEnemy, SpawnPlayer
// and SpawnItem add more.
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class StandInGame
{
    /// <summary>The game's multiplayer switch (read by SemiFunc.IsMultiplayer).</summary>
    public static bool Multiplayer;
    public const int LayerDefault = 0, LayerPlayer = 17, LayerEnemy = 18, LayerPhysGrabObject = 16;   // as core's LayerMask names them
    public const string OrbPath = "Items/Item Orb Zero Gravity", GunPath = "Items/Item Gun Tranq", GrenadePath = "Items/Item Grenade Explosive";
    static Mesh cube, sphere, cylinder;
    static readonly Dictionary<string, GameObject> enemyPrefabs = new Dictionary<string, GameObject>();

    public static void Boot(bool withGrenade = true)
    {
        EngineLoop.Reset();
        Multiplayer = false;
        PhotonNetwork.ResetStandIn();
        REPOLib.Modules.Items.ResetStandIn();
        SemiFunc.ResetStandIn();
        PhysGrabObject.all.Clear();
        BepInEx.Logging.Logger.History.Clear();
        enemyPrefabs.Clear();
        cube = Primitive(PrimitiveType.Cube);
        sphere = Primitive(PrimitiveType.Sphere);
        cylinder = Primitive(PrimitiveType.Cylinder);
        BuildOrb();
        BuildGun();
        if (withGrenade) BuildGrenade();
        BuildLevel();
    }

    // ---- helpers ----

    static Mesh Primitive(PrimitiveType type)
    {
        GameObject p = GameObject.CreatePrimitive(type);
        Mesh m = p.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(p);
        return m;
    }

    public static Material Lit(string name, Color color)
    {
        var m = new Material(Shader.Find("Game/Lit")) { name = name };
        m.SetColor("_BaseColor", color);
        return m;
    }

    static GameObject Node(string name, Transform parent, Vector3 localPos, int layer = -1)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.layer = layer >= 0 ? layer : parent.gameObject.layer;
        return go;
    }

    // A mesh node: MeshFilter + MeshRenderer, scaled to its size.
    static GameObject Part(string name, Transform parent, Vector3 localPos, Vector3 size, Mesh mesh, Material mat)
    {
        GameObject go = Node(name, parent, localPos);
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    // Prefabs are built inactive, so nothing on them wakes, then made assets and switched back on.
    static GameObject PrefabRoot(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerPhysGrabObject;
        return go;
    }

    static GameObject Asset(string path, GameObject root) { Resources.Register(path, root); root.SetActive(true); return root; }

    static T Add<T>(GameObject go, Action<T> set = null) where T : Component { T c = go.AddComponent<T>(); set?.Invoke(c); return c; }

    static Item ItemAsset(string assetName, string itemName, string description, float min, float max, Color color)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = assetName;
        item.itemName = itemName;
        item.itemNameLocalized = "item." + itemName.ToLowerInvariant();
        item.description = description;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = min;
        item.value.valueMax = max;
        item.colorPreset = ScriptableObject.CreateInstance<ColorPresets>();
        item.colorPreset.colorMain = color;
        item.colorPreset.colorLight = Color.Lerp(color, Color.white, 0.5f);
        item.colorPreset.colorDark = color * 0.5f;
        return item;
    }

    // The parts every grabbable item has: rigidbody, photon view, grab state, attributes with its Item asset.
    static void ItemBase(GameObject root, Item item, float mass)
    {
        Add<Rigidbody>(root, r => r.mass = mass);
        Add<PhotonView>(root);
        Add<PhysGrabObject>(root);
        Add<ItemAttributes>(root, a => a.item = item);
    }

    static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
        => Add<BoxCollider>(go, b => { b.center = center; b.size = size; b.isTrigger = trigger; });

    // ---- vanilla items ----

    static void BuildOrb()
    {
        GameObject root = PrefabRoot("Item Orb Zero Gravity");
        Item item = ItemAsset("Item Orb Zero Gravity", "Zero Gravity Orb", "Everything near it floats while it is on.", 1500f, 2500f, new Color(0.5f, 0.3f, 1f));
        ItemBase(root, item, 1f);
        Add<ItemToggle>(root);
        Add<ItemBattery>(root, b => { b.autoDrain = true; b.batteryDrainRate = 2f; b.batteryBars = 6; });
        Add<ItemOrb>(root);
        Add<ItemOrbZeroGravity>(root);
        ItemLight light = Add<ItemLight>(root);
        GameObject mesh = Part("Item Orb Mesh", root.transform, Vector3.zero, Vector3.one * 0.2f, sphere, Lit("Orb", new Color(0.5f, 0.3f, 1f)));
        light.meshRenderers.Add(mesh.GetComponent<MeshRenderer>());
        Part("sphere effect", root.transform, Vector3.zero, Vector3.one * 0.26f, sphere, Lit("Orb Effect", new Color(0.7f, 0.6f, 1f, 0.3f)));
        Add<Light>(Node("Item Light", root.transform, Vector3.zero), l => { l.range = 1f; l.intensity = 0.5f; });
        GameObject col = Node("collider", root.transform, Vector3.zero);
        col.transform.localScale = Vector3.one * 0.2f;
        Box(col, Vector3.zero, Vector3.one);
        Asset(OrbPath, root);
    }

    static void BuildGun()
    {
        GameObject bullet = PrefabRoot("Bullet Tranq");
        ItemGunBullet b = Add<ItemGunBullet>(bullet);
        GameObject hurt = Node("Hurt Collider", bullet.transform, Vector3.zero);
        Box(hurt, Vector3.zero, Vector3.one * 0.4f, true);
        b.hurtCollider = Add<HurtCollider>(hurt, h => { h.enemyStun = true; h.enemyStunTime = 5f; h.enemyDamage = 10; h.playerDamage = 10; h.playerStunTime = 2f; });
        hurt.SetActive(false);
        b.hitEffect = Part("Hit Effect", bullet.transform, Vector3.zero, Vector3.one * 0.08f, sphere, Lit("Tranq Hit", new Color(0.3f, 1f, 0.6f)));
        b.hitEffect.SetActive(false);
        Asset("StandIn/Bullet Tranq", bullet);

        GameObject root = PrefabRoot("Item Gun Tranq");
        Item item = ItemAsset("Item Gun Tranq", "Tranq Gun", "Puts what it hits to sleep for a while.", 3000f, 4000f, new Color(0.3f, 0.8f, 0.5f));
        ItemBase(root, item, 1.5f);
        Add<ItemToggle>(root);
        Add<ItemBattery>(root, x => x.batteryBars = 4);
        GameObject holder = Node("Mesh", root.transform, Vector3.zero);
        Material metal = Lit("Gun Tranq", new Color(0.35f, 0.4f, 0.38f));
        GameObject body = Part("Gun", holder.transform, new Vector3(0f, 0.01f, 0.02f), new Vector3(0.05f, 0.07f, 0.2f), cube, metal);
        GameObject barrel = Part("Barrel", holder.transform, new Vector3(0f, 0.03f, 0.15f), new Vector3(0.03f, 0.03f, 0.03f), cylinder, metal);
        barrel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        GameObject trigger = Part("Trigger", holder.transform, new Vector3(0f, -0.035f, 0.01f), new Vector3(0.01f, 0.03f, 0.01f), cube, metal);
        GameObject muzzle = Node("Muzzle", root.transform, new Vector3(0f, 0.03f, 0.19f));
        ItemLight light = Add<ItemLight>(root);
        light.meshRenderers.Add(body.GetComponent<MeshRenderer>());
        // Full-bar mode: 4 bars, one a shot, so 4 shots a battery.
        Add<ItemGun>(root, g => { g.gunMuzzle = muzzle.transform; g.gunTrigger = trigger.transform; g.bulletPrefab = bullet; g.batteryDrainFullBar = true; });
        Add<ItemGunTranq>(root);
        GameObject col = Node("collider", root.transform, Vector3.zero);
        Box(col, new Vector3(0f, -0.02f, 0.02f), new Vector3(0.06f, 0.15f, 0.26f));
        Asset(GunPath, root);
    }

    static void BuildGrenade()
    {
        GameObject blast = PrefabRoot("Explosion Grenade");
        blast.layer = LayerDefault;
        Add<HurtCollider>(blast, h => { h.radius = 3f; h.enemyStun = true; h.enemyStunTime = 4f; h.enemyDamage = 50; h.playerDamage = 50; h.playerTumbleTime = 2f; });
        Asset("StandIn/Explosion Grenade", blast);

        GameObject root = PrefabRoot("Item Grenade Explosive");
        Item item = ItemAsset("Item Grenade Explosive", "Grenade", "Pull the pin and throw.", 800f, 1200f, new Color(0.3f, 0.45f, 0.2f));
        ItemBase(root, item, 0.5f);
        Add<ItemToggle>(root);
        Add<ItemGrenade>(root, g => { g.tickTime = 3f; g.explosionPrefab = blast; });
        Part("Mesh", root.transform, Vector3.zero, new Vector3(0.12f, 0.15f, 0.12f), sphere, Lit("Grenade", new Color(0.3f, 0.45f, 0.2f)));
        GameObject col = Node("Semi Capsule Collider", root.transform, Vector3.zero);
        col.transform.localScale = new Vector3(0.12f, 0.15f, 0.12f);
        Add<CapsuleCollider>(col, c => { c.radius = 0.5f; c.height = 1f; });
        Node("ItemEquipCube", root.transform, Vector3.zero).transform.localScale = Vector3.one * 0.15f;
        GameObject splinter = Node("Splinter", root.transform, new Vector3(0f, 0.08f, 0f));
        Material steel = Lit("Grenade Pin", new Color(0.7f, 0.7f, 0.7f));
        Part("Splinter Lever", splinter.transform, new Vector3(0.02f, -0.02f, 0f), new Vector3(0.015f, 0.06f, 0.02f), cube, steel);
        Part("Splinter Pin", splinter.transform, new Vector3(-0.02f, 0.01f, 0f), new Vector3(0.02f, 0.02f, 0.005f), cylinder, steel);
        Asset(GrenadePath, root);
    }

    /// <summary>Stub-only: a live copy of a registered item (by display, asset or prefab name) or of a Resources prefab.</summary>
    public static GameObject SpawnItem(string name, Vector3 position)
    {
        GameObject prefab = REPOLib.Modules.Items.Find(name)?.gameObject;
        if (prefab == null) prefab = Resources.Load<GameObject>(name) ?? Resources.Load<GameObject>("Items/" + name);
        if (prefab == null) throw new ArgumentException($"No item \"{name}\" is registered or in Resources.");
        return Object.Instantiate(prefab, position, Quaternion.identity);
    }

    // ---- level ----

    static void BuildLevel()
    {
        var floor = new GameObject("Level Floor") { layer = LayerDefault };
        Box(floor, new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f));

        new GameObject("Game Director").AddComponent<GameDirector>();
        new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        Add<AudioManager>(new GameObject("Audio Manager"), a =>
        {
            a.SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
        });

        PlayerAvatar me = SpawnPlayer(Vector3.zero, 1, true);
        Add<PlayerController>(new GameObject("Player Controller"), c => c.playerAvatarScript = me);

        GameObject aim = new GameObject("Camera Aim");
        aim.AddComponent<CameraAim>();
        aim.transform.position = me.localCameraTransform.position;
        GameObject cam = Node("Main Camera", aim.transform, Vector3.zero, LayerDefault);
        cam.tag = "MainCamera";
        Add<Camera>(cam, c => c.fieldOfView = 70f);

        GameObject hud = new GameObject("HUD Canvas");
        hud.AddComponent<RectTransform>();
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        Add<CanvasScaler>(hud, s => { s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; s.referenceResolution = new Vector2(1920f, 1080f); s.matchWidthOrHeight = 1f; });
        hud.AddComponent<HUDCanvas>();
        GameObject holder = UiNode("Menu Holder", hud.transform, true);
        holder.AddComponent<MenuHolder>();
        GameObject cursor = UiNode("Menu Cursor", holder.transform, false);
        ((RectTransform)cursor.transform).sizeDelta = new Vector2(24f, 24f);
        cursor.AddComponent<Image>();
        cursor.AddComponent<MenuCursor>();
        GameObject chat = UiNode("Chat", hud.transform, false);
        ChatUI chatUi = chat.AddComponent<ChatUI>();
        GameObject text = UiNode("Chat Text", chat.transform, false);
        chatUi.chatText = Add<TextMeshProUGUI>(text, t => t.font = new TMP_FontAsset { name = "Game Font" });
    }

    static GameObject UiNode(string name, Transform parent, bool stretch)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        if (stretch) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; }
        return go;
    }

    // ---- players ----

    // Stub-only: a player avatar (local: PlayerAvatar.instance) with view id viewId (0: the next free), a box collider,
    // an eye at 1.3 m, a grabber, health, and visuals carrying the "ANIM " rig.
    public static PlayerAvatar SpawnPlayer(Vector3 position, int viewId = 0, bool local = false)
    {
        var root = new GameObject(local ? "Player Avatar (local)" : "Player Avatar") { layer = LayerPlayer };
        root.transform.position = position;
        PhotonView pv = root.AddComponent<PhotonView>();
        if (viewId > 0) pv.ViewID = viewId;
        PlayerAvatar avatar = root.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.photonView = pv;
        Box(root, new Vector3(0f, 0.75f, 0f), new Vector3(0.5f, 1.5f, 0.5f));
        avatar.localCameraTransform = Node("Eye", root.transform, new Vector3(0f, 1.3f, 0f)).transform;
        avatar.physGrabber = Add<PhysGrabber>(root, g => g.playerAvatar = avatar);
        avatar.playerHealth = Add<PlayerHealth>(root, h => h.playerAvatar = avatar);

        GameObject vis = Node("Player Visuals", root.transform, Vector3.zero);
        avatar.playerAvatarVisuals = vis.AddComponent<PlayerAvatarVisuals>();
        vis.AddComponent<Animator>();
        Material shell = Lit("Player Body", new Color(0.9f, 0.5f, 0.2f));
        Transform bodyT = Node("ANIM BODY", vis.transform, new Vector3(0f, 0.6f, 0f)).transform;
        Part("Mesh", bodyT, new Vector3(0f, 0.25f, 0f), new Vector3(0.45f, 0.5f, 0.3f), cube, shell);
        Transform head = Node("ANIM HEAD", bodyT, new Vector3(0f, 0.55f, 0f)).transform;
        Part("Mesh", head, new Vector3(0f, 0.15f, 0f), new Vector3(0.32f, 0.3f, 0.3f), cube, shell);
        foreach (int side in new[] { -1, 1 })
        {
            string s = side < 0 ? "L" : "R";
            Transform arm = Node("ANIM ARM " + s, bodyT, new Vector3(0.3f * side, 0.45f, 0f)).transform;
            Part("Mesh", arm, new Vector3(0f, -0.14f, 0f), new Vector3(0.1f, 0.28f, 0.1f), cube, shell);
            Transform low = Node("ANIM ARM " + s + " LOWER", arm, new Vector3(0f, -0.28f, 0f)).transform;
            Part("Mesh", low, new Vector3(0f, -0.13f, 0f), new Vector3(0.09f, 0.26f, 0.09f), cube, shell);
            Transform leg = Node("ANIM LEG " + s, vis.transform, new Vector3(0.12f * side, 0.6f, 0f)).transform;
            Part("Mesh", leg, new Vector3(0f, -0.15f, 0f), new Vector3(0.13f, 0.3f, 0.13f), cube, shell);
            Transform shin = Node("ANIM LEG " + s + " LOWER", leg, new Vector3(0f, -0.3f, 0f)).transform;
            Part("Mesh", shin, new Vector3(0f, -0.15f, 0f), new Vector3(0.12f, 0.3f, 0.12f), cube, shell);
        }
        if (local) PlayerAvatar.instance = avatar;
        return avatar;
    }

    // ---- enemies ----

    // Stub-only: an enemy "Enemy - name" copied from a prefab asset of that name (built on first use): EnemyParent; "Enemy"
    // (Enemy, stun, agent, health, "Center"); "Rigidbody" (no gravity, box collider); "Visual" (Animator; named limbs with
    // meshes, or one SkinnedMeshRenderer with bind poses); an inactive "Hurt Collider". Listed in enemiesSpawned.
    public static Enemy SpawnEnemy(string name, Vector3 position, bool skinned = false)
    {
        string key = name + (skinned ? "\nskinned" : "");
        if (!enemyPrefabs.TryGetValue(key, out GameObject prefab) || prefab == null)
            enemyPrefabs[key] = prefab = Asset("StandIn/Enemies/" + key.Replace('\n', ' '), EnemyPrefab(name, skinned));
        GameObject live = Object.Instantiate(prefab, position, Quaternion.identity);
        live.name = "Enemy - " + name;
        EnemyParent ep = live.GetComponent<EnemyParent>();
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Add(ep);
        return ep.Enemy;
    }

    static GameObject EnemyPrefab(string name, bool skinned)
    {
        GameObject root = PrefabRoot("Enemy - " + name);
        root.layer = LayerEnemy;
        EnemyParent ep = Add<EnemyParent>(root, p => p.enemyName = name);
        GameObject brain = Node("Enemy", root.transform, Vector3.zero);
        Enemy e = brain.AddComponent<Enemy>();
        ep.Enemy = e;
        e.EnemyParent = ep;
        e.CenterTransform = Node("Center", brain.transform, new Vector3(0f, 0.95f, 0f)).transform;
        e.StateStunned = brain.AddComponent<EnemyStateStunned>();
        e.NavMeshAgent = brain.AddComponent<EnemyNavMeshAgent>();
        e.Health = Add<EnemyHealth>(brain, h => h.enemy = e);

        GameObject body = Node("Rigidbody", root.transform, Vector3.zero);
        Rigidbody rb = Add<Rigidbody>(body, r => { r.useGravity = false; r.mass = 20f; });
        e.Rigidbody = Add<EnemyRigidbody>(body, r => r.rb = rb);
        Box(body, new Vector3(0f, 0.85f, 0f), new Vector3(0.6f, 1.7f, 0.4f));

        GameObject vis = Node("Visual", root.transform, Vector3.zero);
        vis.AddComponent<Animator>();
        Material skin = Lit("Enemy " + name, new Color(0.6f, 0.15f, 0.2f));
        if (skinned) SkinnedRig(vis.transform, skin); else NamedRig(vis.transform, skin);

        GameObject hurt = Node("Hurt Collider", root.transform, Vector3.zero);
        Box(hurt, new Vector3(0f, 0.85f, 0.35f), new Vector3(0.8f, 1.2f, 0.8f), true);
        Add<HurtCollider>(hurt, h => { h.enemyLogic = false; h.playerDamage = 10; h.playerTumbleTime = 1f; });
        hurt.SetActive(false);
        return root;
    }

    // Hips (1 m up) > Spine > Head and Arm L/R > Forearm L/R; Hips > Leg L/R > Shin L/R; each node carries a "Mesh".
    static void NamedRig(Transform vis, Material m)
    {
        Transform hips = Node("Hips", vis, new Vector3(0f, 0.95f, 0f)).transform;
        Part("Mesh", hips, Vector3.zero, new Vector3(0.36f, 0.2f, 0.24f), cube, m);
        Transform spine = Node("Spine", hips, new Vector3(0f, 0.1f, 0f)).transform;
        Part("Mesh", spine, new Vector3(0f, 0.28f, 0f), new Vector3(0.44f, 0.5f, 0.28f), cube, m);
        Transform head = Node("Head", spine, new Vector3(0f, 0.6f, 0f)).transform;
        Part("Mesh", head, new Vector3(0f, 0.13f, 0f), Vector3.one * 0.26f, cube, m);
        foreach (int side in new[] { -1, 1 })
        {
            string s = side < 0 ? " L" : " R";
            Transform arm = Node("Arm" + s, spine, new Vector3(0.28f * side, 0.5f, 0f)).transform;
            Part("Mesh", arm, new Vector3(0f, -0.16f, 0f), new Vector3(0.11f, 0.32f, 0.11f), cube, m);
            Transform fore = Node("Forearm" + s, arm, new Vector3(0f, -0.32f, 0f)).transform;
            Part("Mesh", fore, new Vector3(0f, -0.15f, 0f), new Vector3(0.1f, 0.3f, 0.1f), cube, m);
            Transform leg = Node("Leg" + s, hips, new Vector3(0.12f * side, -0.05f, 0f)).transform;
            Part("Mesh", leg, new Vector3(0f, -0.22f, 0f), new Vector3(0.14f, 0.44f, 0.14f), cube, m);
            Transform shin = Node("Shin" + s, leg, new Vector3(0f, -0.44f, 0f)).transform;
            Part("Mesh", shin, new Vector3(0f, -0.22f, 0f), new Vector3(0.13f, 0.44f, 0.13f), cube, m);
        }
    }

    // Anonymous "Bone n" nodes under "Armature", found only through the "Geometry" skinned mesh's bind poses.
    static void SkinnedRig(Transform vis, Material m)
    {
        Transform arm = Node("Armature", vis, Vector3.zero).transform;
        var bones = new List<Transform>();
        Transform Bone(Transform parent, Vector3 world)
        {
            Transform t = Node("Bone " + bones.Count, parent, Vector3.zero).transform;
            t.position = vis.TransformPoint(world);
            bones.Add(t);
            return t;
        }
        Transform hips = Bone(arm, new Vector3(0f, 0.9f, 0f));
        Transform chest = Bone(Bone(hips, new Vector3(0f, 1.2f, 0f)), new Vector3(0f, 1.45f, 0f));
        Bone(chest, new Vector3(0f, 1.65f, 0f));
        foreach (float x in new[] { -0.22f, 0.22f })
            Bone(Bone(Bone(chest, new Vector3(x, 1.45f, 0f)), new Vector3(x, 1.15f, 0f)), new Vector3(x, 0.9f, 0f));
        foreach (float x in new[] { -0.12f, 0.12f })
            Bone(Bone(Bone(hips, new Vector3(x, 0.85f, 0f)), new Vector3(x, 0.45f, 0f)), new Vector3(x, 0.05f, 0f));

        GameObject geo = Node("Geometry", vis, Vector3.zero);
        var mesh = new Mesh { name = "Enemy Skin" };
        Vector3[] v = cube.vertices;
        for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], new Vector3(0.6f, 1.7f, 0.35f)) + new Vector3(0f, 0.85f, 0f);
        mesh.vertices = v;
        mesh.triangles = cube.triangles;
        mesh.RecalculateBounds();
        var binds = new Matrix4x4[bones.Count];
        for (int i = 0; i < binds.Length; i++) binds[i] = bones[i].worldToLocalMatrix * geo.transform.localToWorldMatrix;
        mesh.bindposes = binds;
        SkinnedMeshRenderer smr = geo.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = bones.ToArray();
        smr.rootBone = hips;
        smr.sharedMaterial = m;
    }

    // ---- bodies, for hurt colliders ----

    public static Bounds BodyBounds(Enemy e)
    {
        Collider c = e.HasRigidbody ? e.Rigidbody.GetComponent<Collider>() : null;
        if (c != null) return c.bounds;
        Transform t = e.CenterTransform != null ? e.CenterTransform : e.transform;
        return new Bounds(t.position, Vector3.one);
    }

    public static Bounds BodyBounds(PlayerAvatar p)
    {
        Collider c = p.GetComponent<Collider>();
        return c != null ? c.bounds : new Bounds(p.transform.position + Vector3.up * 0.75f, new Vector3(0.5f, 1.5f, 0.5f));
    }
}
