/*
 * Turns a grenade prefab into a mirrored disco ball with a bent fuse, a sparking tip and a shared
 * confetti burst. It uses only copies of the prefab's own material and Unity's built-in primitive
 * meshes. Apply is the entry point: it checks the prefab's "Mesh" child, calls LoadPrimitives so
 * the cached meshes exist, derives every material through Tint, and then builds new child objects
 * under the grenade. The meshes, the panel texture and the confetti template live in static fields
 * and are built on first use, so later Apply calls reuse them. LightFade is a small component that
 * dims the confetti flash.
 */
namespace DistractionGrenade;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// Props for the thrown disco ball.
internal static class GrenadeLook
{
    /// <summary>
    /// Cached built-in primitive meshes; each of these four stays null until LoadPrimitives has
    /// run.
    /// </summary>
    internal static Mesh SphereMesh => sphereMesh;

    internal static Mesh CapsuleMesh => capsuleMesh;

    internal static Mesh CylinderMesh => cylinderMesh;

    internal static Mesh CubeMesh => cubeMesh;

    // Radius of the unit ball mesh once it is scaled to 0.18.
    public const float HeadRadius = 0.09f;

    /// <summary>
    /// Each segment bends at its midpoint angle, so the six segments sit at 6, 18, 30, 42, 54 and
    /// 66 degrees.
    /// </summary>
    public const int FuseSegments = 6;

    /// <summary>
    /// Matches the segment height in Apply: a y scale of 0.006 on the two-unit-tall built-in
    /// cylinder gives 0.012, and the tip advances this far per segment.
    /// </summary>
    public const float FuseSegmentLength = 0.012f;

    /// <summary>
    /// Half of the 0.011 x and z scale each segment gets on the one-unit-wide cylinder.
    /// </summary>
    public const float FuseRadius = 0.0055f;

    // Degrees each segment bends, so the fuse curls away from the cap.
    public const float FuseBendPerSegment = 12f;

    /// <summary>
    /// Set once Tint has logged a shader's property list, so that dump is written a single time for
    /// the whole run.
    /// </summary>
    private static bool loggedProps;

    private static Mesh sphereMesh;

    private static Mesh capsuleMesh;

    private static Mesh cylinderMesh;

    private static Mesh cubeMesh;

    /// <summary>
    /// Built once by BuildConfetti under the grenade's parent; while it is non-null, later Apply
    /// calls leave it as it is, even with a different source material.
    /// </summary>
    internal static GameObject ConfettiTemplate;

    /// <summary>
    /// The disco ball material from the most recent Apply call; each call replaces it with a fresh
    /// copy.
    /// </summary>
    internal static Material BallMaterial;

    /// <summary>
    /// Used as velocity-scaled drag in the confetti's velocity limit module, so fast flakes lose
    /// speed quicker than slow ones.
    /// </summary>
    private const float ConfettiDrag = 1.5f;

    /// <summary>
    /// Built lazily by BallMesh and shared by every grenade Apply touches.
    /// </summary>
    private static Mesh ballMesh;

    /// <summary>
    /// Cached results of PanelTexture and MirrorTiles; once built they are returned as they are.
    /// </summary>
    private static Texture2D panelTexture;

    private static Texture2D mirrorTiles;

    /// <summary>
    /// One confetti particle system and one tinted material are made per entry, so each added
    /// colour adds another 110-flake burst.
    /// </summary>
    private static readonly Color[] ConfettiColours = new Color[]
    {
        new Color(1f, 0.15f, 0.2f),
        new Color(1f, 0.85f, 0.1f),
        new Color(0.2f, 0.9f, 0.3f),
        new Color(0.2f, 0.5f, 1f),
        new Color(1f, 0.4f, 0.85f),
        new Color(0.3f, 0.95f, 0.95f),
    };

    /// <summary>
    /// Built on first read and then shared; a 0.5 size here scaled by 0.18 in Apply gives the 0.09
    /// of HeadRadius.
    /// </summary>
    internal static Mesh BallMesh
    {
        get
        {
            if (ballMesh == null)
            {
                MeshBuilder builder = new MeshBuilder();
                // The UV callback maps facet (col, row) to one cell of a 10 by 6 grid, the same
                // layout as PanelTexture's tiles. For example, col 3 and row 2 get u 0.3 to 0.4
                // and v 0.333 to 0.5.
                builder.FacetedSphere(
                    Vector3.zero,
                    0.5f,
                    10,
                    6,
                    (col, row) => new UvRect(col / 10f, row / 6f, (col + 1) / 10f, (row + 1) / 6f));
                ballMesh = builder.ToMesh("Disco Ball");
            }

            return ballMesh;
        }
    }

    /// <summary>
    /// Returns false and changes nothing when the "Mesh" child, its MeshFilter, its Renderer or its
    /// material is missing. Otherwise it rebuilds the look and returns true. Old Fuse, Cap and Neck
    /// children are removed first, so it can run on the same prefab again.
    /// </summary>
    public static bool Apply(GameObject grenade)
    {
        Transform meshChild = grenade.transform.Find("Mesh");
        if (meshChild == null)
        {
            Plugin.Log.LogWarning("Grenade prefab has no \"Mesh\" child, keeping the vanilla look.");
            return false;
        }

        MeshFilter meshFilter = meshChild.GetComponent<MeshFilter>();
        Renderer meshRenderer = meshChild.GetComponent<Renderer>();
        if (meshFilter == null || meshRenderer == null || meshRenderer.sharedMaterial == null)
        {
            Plugin.Log.LogWarning("Grenade \"Mesh\" child has no mesh or material, keeping the vanilla look.");
            return false;
        }

        // Must run before the cylinder, sphere and cube meshes are used below and in BuildSparks
        // and BuildConfetti.
        LoadPrimitives();
        // The prefab's material is only read; every new material is a Tint copy of it.
        Material source = meshRenderer.sharedMaterial;
        Plugin.Log.LogDebug("Grenade material \"" + source.name + "\" uses shader \"" + (source.shader != null ? source.shader.name : "null") + "\".");

        Material ball = Tint(source, Color.white, "Disco Ball");
        BallMaterial = ball;
        SetTexture(ball, PanelTexture());
        // These values are set after Tint, which resets _Metallic to 0 and _Smoothness to 0.35;
        // doing it the other way round would lose the mirror finish.
        if (ball.HasProperty("_Metallic"))
        {
            ball.SetFloat("_Metallic", 0.85f);
        }

        if (ball.HasProperty("_Smoothness"))
        {
            ball.SetFloat("_Smoothness", 0.92f);
        }

        Tint(source, new Color(0.02f, 0.02f, 0.02f), "Stickmin Dash");
        Material fuseMaterial = Tint(source, new Color(0.3f, 0.24f, 0.17f), "Stickmin Fuse");
        Material sparkMaterial = Tint(source, new Color(1f, 0.55f, 0.1f), "Stickmin Spark");
        // Tint blackens every emission colour, so the glow is set afterwards; the factor 4 lifts
        // the colour above 1 for a brighter glow.
        if (sparkMaterial.HasProperty("_EmissionColor"))
        {
            sparkMaterial.EnableKeyword("_EMISSION");
            sparkMaterial.SetColor("_EmissionColor", new Color(1f, 0.45f, 0.08f) * 4f);
        }

        meshFilter.sharedMesh = BallMesh;
        meshRenderer.sharedMaterial = ball;
        meshChild.localPosition = Vector3.zero;
        meshChild.localRotation = Quaternion.identity;
        // The 0.18 scale turns the 0.5-sized ball mesh into the 0.09 HeadRadius.
        meshChild.localScale = Vector3.one * 0.18f;

        // Children() copies the list first, because DestroyImmediate detaches each child at once
        // and would disturb a live enumeration of the transform.
        foreach (Transform child in Children(meshChild))
        {
            UnityEngine.Object.DestroyImmediate(child.gameObject);
        }

        // Existing "Fuse", "Cap" and "Neck" children are removed first, so a second run does not
        // leave two.
        foreach (string part in new[] { "Fuse", "Cap", "Neck" })
        {
            Transform old = grenade.transform.Find(part);
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
        }

        GameObject fuse = new GameObject("Fuse");
        fuse.transform.SetParent(grenade.transform, false);
        // 0.098 puts the fuse base just above the 0.09 head radius, at the top of the neck.
        fuse.transform.localPosition = new Vector3(0f, 0.098f, 0f);

        Material brass = Tint(source, new Color(0.78f, 0.58f, 0.22f), "Disco Brass");
        if (brass.HasProperty("_Metallic"))
        {
            brass.SetFloat("_Metallic", 0.7f);
        }

        if (brass.HasProperty("_Smoothness"))
        {
            brass.SetFloat("_Smoothness", 0.75f);
        }

        GameObject cap = new GameObject("Cap");
        cap.transform.SetParent(grenade.transform, false);
        cap.transform.localPosition = new Vector3(0f, 0.086f, 0f);
        // The built-in cylinder is two units tall and one wide, so this cap is 0.034 across and
        // spans y 0.080 to 0.092, sitting over the top of the ball.
        cap.transform.localScale = new Vector3(0.034f, 0.006f, 0.034f);
        AddMesh(cap, cylinderMesh, brass);

        GameObject neck = new GameObject("Neck");
        neck.transform.SetParent(grenade.transform, false);
        neck.transform.localPosition = new Vector3(0f, 0.095f, 0f);
        // The neck is 0.014 across and spans y 0.090 to 0.100, joining the cap to the fuse base.
        neck.transform.localScale = new Vector3(0.014f, 0.005f, 0.014f);
        AddMesh(neck, cylinderMesh, brass);

        // Turns the fuse's local XY plane, in which the segments bend about Z, a quarter turn
        // around the vertical axis.
        fuse.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        Vector3 tip = Vector3.zero;
        // tip is the end of the chain so far. Each segment is centred half a length (0.006) along
        // its own direction from tip, and then tip advances a whole length. Example: segment 0
        // bends 6 degrees, its centre sits 0.006 out along that line, and tip moves 0.012.
        for (int segment = 0; segment < FuseSegments; segment++)
        {
            Quaternion bend = Quaternion.Euler(0f, 0f, FuseBendPerSegment * (segment + 0.5f));
            Vector3 direction = bend * Vector3.up;
            GameObject piece = new GameObject("Seg " + segment.ToString());
            piece.transform.SetParent(fuse.transform, false);
            piece.transform.localPosition = tip + direction * 0.006f;
            piece.transform.localRotation = bend;
            piece.transform.localScale = new Vector3(0.011f, 0.006f, 0.011f);
            AddMesh(piece, cylinderMesh, fuseMaterial);
            tip += direction * FuseSegmentLength;
        }

        GameObject spark = new GameObject("Spark");
        spark.transform.SetParent(fuse.transform, false);
        // The spark sits on the final tip, inside the fuse's rotated frame.
        spark.transform.localPosition = tip;
        spark.transform.localScale = Vector3.one * 0.016f;
        AddMesh(spark, sphereMesh, sparkMaterial);

        Light sparkLight = spark.AddComponent<Light>();
        sparkLight.type = LightType.Point;
        sparkLight.color = new Color(1f, 0.55f, 0.15f);
        sparkLight.range = 1.6f;
        sparkLight.intensity = 2.5f;
        sparkLight.shadows = LightShadows.None;

        BuildSparks(spark, sparkMaterial);
        // The spark is deactivated after its particles are set up, so its sphere, light and sparks
        // stay off until the object is activated again.
        spark.SetActive(false);
        // Confetti hangs under the grenade's parent, not the grenade, and is only built on the
        // first call.
        BuildConfetti(grenade.transform.parent, source);

        Transform splinter = grenade.transform.Find("Splinter");
        // Only Splinter's children are removed; the Splinter object itself stays.
        if (splinter != null)
        {
            foreach (Transform child in Children(splinter))
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        Transform collider = grenade.transform.Find("Semi Capsule Collider");
        if (collider != null)
        {
            collider.localPosition = new Vector3(0f, 0.01f, 0f);
            float size = 0.0972f;
            // With size 0.0972, x and z become 0.1944 and y becomes about 0.1118.
            collider.localScale = new Vector3(size * 2f, size * 1.15f, size * 2f);
        }

        Transform equipCube = grenade.transform.Find("ItemEquipCube");
        if (equipCube != null)
        {
            // Matches the 0.18 scale given to the ball.
            equipCube.localScale = Vector3.one * 0.18f;
        }

        return true;
    }

    /// <summary>
    /// Sets up the looping spark spray on the fuse tip, drawn with the cached sphere mesh and the
    /// glowing spark material.
    /// </summary>
    private static void BuildSparks(GameObject sparkGo, Material sparkMaterial)
    {
        ParticleSystem system = sparkGo.AddComponent<ParticleSystem>();
        // Unity rejects changes to main.duration while a system plays, so the new system is
        // stopped and cleared before its modules are set.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = system.main;
        main.loop = true;
        main.playOnAwake = true;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.55f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.004f, 0.009f);
        main.gravityModifier = 1.2f;
        // World simulation leaves emitted sparks behind as the grenade moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 300;
        // Shape scaling applies the transform's scale to the emitter shape but not to particle
        // sizes.
        main.scalingMode = ParticleSystemScalingMode.Shape;

        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 90f;
        // Bursts of 12 to 20 sparks fire three times, 0.25 s apart, at 0, 0.25 and 0.5 s of each
        // one-second loop, on top of the steady 90 per second.
        emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 12, 20, 3, 0.25f) });

        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 40f;
        shape.radius = 0.002f;
        // The cone normally opens along local +Z; -90 degrees about X turns it to local +Y, so
        // sparks spray upward.
        shape.rotation = new Vector3(-90f, 0f, 0f);

        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = system.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Each spark shrinks from full size to zero over its life.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));

        ParticleSystem.CollisionModule collision = system.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.bounce = 0.3f;
        // Each hit removes 40% of the spark's lifetime.
        collision.lifetimeLoss = 0.4f;
        collision.quality = ParticleSystemCollisionQuality.Medium;

        ParticleSystemRenderer renderer = sparkGo.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Mesh;
        // Uses sphereMesh, so LoadPrimitives must already have run.
        renderer.mesh = sphereMesh;
        renderer.sharedMaterial = sparkMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// Builds the shared confetti template once: six coloured flake bursts and a white pop with a
    /// fading flash. The first holder and source material it is given are the ones kept.
    /// </summary>
    private static void BuildConfetti(Transform holder, Material source)
    {
        if (ConfettiTemplate != null)
        {
            return;
        }

        // reach is Radius times ConfettiSpread with a floor of 1, read only at build time. For a
        // radius of 6 and a spread of 0.5 it is 3, giving flake speeds of 3.6 to 6.75 and a flash
        // range of 4.5.
        float reach = Mathf.Max(1f, Plugin.Radius.Value * Plugin.ConfettiSpread.Value);
        ConfettiTemplate = new GameObject("Distraction Confetti");
        ConfettiTemplate.transform.SetParent(holder, false);

        for (int index = 0; index < ConfettiColours.Length; index++)
        {
            GameObject piece = new GameObject("Confetti " + index.ToString());
            piece.transform.SetParent(ConfettiTemplate.transform, false);
            ParticleSystem system = piece.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = system.main;
            main.loop = false;
            main.playOnAwake = true;
            main.duration = 0.5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(reach * 1.2f, reach * 2.25f);
            // Per-axis sizes on the one-unit cube make flat flakes 0.03 to 0.05 by 0.02 to 0.035,
            // with a thickness of 0.003 to 0.004.
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(0.003f, 0.004f);
            main.startSizeZ = new ParticleSystem.MinMaxCurve(0.02f, 0.035f);
            main.startRotation3D = true;
            // 3D start rotations are in radians, so 0 to 2π is any angle on each axis.
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = 0.25f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;
            // StopAction None leaves the objects in place once the burst dies out.
            main.stopAction = ParticleSystemStopAction.None;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            // A single burst of 110 at time 0; across six colours that is 660 flakes per blast.
            emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 110) });

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.08f;

            ParticleSystem.RotationOverLifetimeModule rotation = system.rotationOverLifetime;
            rotation.enabled = true;
            rotation.separateAxes = true;
            // Spin in radians per second, up to about one turn per second either way on each axis.
            rotation.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rotation.y = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rotation.z = new ParticleSystem.MinMaxCurve(-6f, 6f);

            ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.drag = ConfettiDrag;
            limit.multiplyDragByParticleSize = false;
            limit.multiplyDragByParticleVelocity = true;

            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 1.2f;
            // Noise adds a wandering flutter on top of gravity and drag.
            noise.scrollSpeed = 0.5f;

            ParticleSystem.CollisionModule collision = system.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.bounce = 0.1f;
            collision.dampen = 0.6f;
            collision.lifetimeLoss = 0f;
            collision.quality = ParticleSystemCollisionQuality.Low;

            ParticleSystemRenderer renderer = piece.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = cubeMesh;
            // World alignment keeps the 3D rotations fixed in the world instead of turning each
            // flake toward the camera.
            renderer.alignment = ParticleSystemRenderSpace.World;
            // Each colour gets its own Tint copy, since one shared material can hold only one
            // colour.
            renderer.sharedMaterial = Tint(source, ConfettiColours[index], "Confetti " + index.ToString());
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
        }

        // The pop is a very short, fast streak burst with a bright light that LightFade dims out.
        GameObject pop = new GameObject("Pop");
        pop.transform.SetParent(ConfettiTemplate.transform, false);
        ParticleSystem popSystem = pop.AddComponent<ParticleSystem>();

        ParticleSystem.MainModule popMain = popSystem.main;
        popMain.loop = false;
        popMain.playOnAwake = true;
        popMain.duration = 0.2f;
        popMain.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
        // With a reach of 3, streaks leave at 12 to 21 units per second and live 0.15 to 0.3 s.
        popMain.startSpeed = new ParticleSystem.MinMaxCurve(reach * 4f, reach * 7f);
        popMain.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
        popMain.gravityModifier = 0f;
        popMain.simulationSpace = ParticleSystemSimulationSpace.World;
        popMain.maxParticles = 120;

        ParticleSystem.EmissionModule popEmission = popSystem.emission;
        popEmission.enabled = true;
        popEmission.rateOverTime = 0f;
        popEmission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 90) });

        ParticleSystem.ShapeModule popShape = popSystem.shape;
        popShape.enabled = true;
        popShape.shapeType = ParticleSystemShapeType.Sphere;
        popShape.radius = 0.05f;

        ParticleSystem.SizeOverLifetimeModule popSize = popSystem.sizeOverLifetime;
        popSize.enabled = true;
        popSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));

        ParticleSystemRenderer popRenderer = pop.GetComponent<ParticleSystemRenderer>();
        // Stretch draws each particle as a billboard lengthened along its velocity, using
        // lengthScale 2 and velocityScale 0.02.
        popRenderer.renderMode = ParticleSystemRenderMode.Stretch;
        popRenderer.velocityScale = 0.02f;
        popRenderer.lengthScale = 2f;

        Material popMaterial = Tint(source, Color.white, "Confetti Pop");
        // Tint set the emission to black, so the glow has to be set again here.
        if (popMaterial.HasProperty("_EmissionColor"))
        {
            popMaterial.EnableKeyword("_EMISSION");
            popMaterial.SetColor("_EmissionColor", new Color(1f, 0.95f, 0.8f) * 3f);
        }

        popRenderer.sharedMaterial = popMaterial;
        popRenderer.shadowCastingMode = ShadowCastingMode.Off;

        Light flash = pop.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(1f, 0.9f, 0.7f);
        flash.range = reach * 1.5f;
        flash.intensity = 6f;
        flash.shadows = LightShadows.None;
        // LightFade reads the 6 intensity in its Start and fades it to zero over 0.35 s.
        pop.AddComponent<LightFade>().seconds = 0.35f;
    }

    /// <summary>
    /// Builds and caches a 160 by 96 texture of 10 by 6 tiles, each 16 pixels. This matches the
    /// BallMesh UV grid, so every facet shows one tile.
    /// </summary>
    internal static Texture2D PanelTexture()
    {
        if (panelTexture != null)
        {
            return panelTexture;
        }

        int tile = 16;
        int width = 10 * tile;
        int height = 6 * tile;
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true, false);
        texture.name = "Disco Panels";
        // The fixed seed 11 gives the same shade pattern on every run.
        System.Random random = new System.Random(11);
        Color32[] pixels = new Color32[width * height];
        for (int row = 0; row < 6; row++)
        {
            for (int col = 0; col < 10; col++)
            {
                // shade ranges from 160 to 249, since Next excludes its upper bound.
                int shade = 160 + random.Next(0, 90);
                for (int y = 0; y < tile; y++)
                {
                    for (int x = 0; x < tile; x++)
                    {
                        // Each tile has a one-pixel dark frame. Inner rows 12 to 14 form a
                        // highlight band, brightened and fully blue.
                        bool border = x == 0 || y == 0 || x == tile - 1 || y == tile - 1;
                        bool highlight = y >= tile - 4 && !border;
                        // Example: shade 200 gives (190, 196, 200) in the body and 235, so (225,
                        // 231, 255), in the highlight. Shade 240 has its highlight capped at 255.
                        byte value = border ? (byte)40 : highlight ? (byte)Mathf.Min(255, shade + 35) : (byte)shade;
                        // Pixels run row by row from the bottom as SetPixels32 expects, so high y
                        // is the upper edge of each tile.
                        pixels[(row * tile + y) * width + col * tile + x] = border
                            ? new Color32(40, 40, 46, 255)
                            : new Color32((byte)(value - 10), (byte)(value - 4), highlight ? (byte)255 : value, 255);
                    }
                }
            }
        }

        texture.SetPixels32(pixels);
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // Builds the mip chain and then drops the CPU copy, so the pixels cannot be read or
        // changed afterwards.
        texture.Apply(true, true);
        // Keeps the cached texture loaded through an unused-asset unload.
        texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        panelTexture = texture;
        return texture;
    }

    /// <summary>
    /// Builds and caches a 256-pixel tile texture: a dark base under 32 by 32 tiles of 8 pixels,
    /// each with its own shade and a brighter band near its upper edge.
    /// </summary>
    internal static Texture2D MirrorTiles()
    {
        if (mirrorTiles != null)
        {
            return mirrorTiles;
        }

        PixelAtlas atlas = new PixelAtlas(256, 4242);
        System.Random random = new System.Random(7);
        atlas.Fill(0, 0, 256, 256, new Color32(40, 40, 46, 255), 0);
        int tile = 8;
        for (int y = 0; y < 256; y += tile)
        {
            for (int x = 0; x < 256; x += tile)
            {
                // The fixed seed 7 repeats the pattern. shade ranges from 150 to 255, so shade -
                // 10 stays at 140 or more and the byte casts cannot wrap.
                int shade = 150 + random.Next(0, 106);
                atlas.Fill(x + 1, y + 1, x + tile - 1, y + tile - 1, new Color32((byte)(shade - 10), (byte)(shade - 4), (byte)shade, 255), 0);
                byte bright = (byte)Mathf.Min(255, shade + 30);
                atlas.Fill(x + 1, y + tile - 3, x + tile - 1, y + tile - 1, new Color32(bright, bright, 255, 255), 0);
            }
        }

        mirrorTiles = atlas.ToTexture("Disco Ball Tiles", false, false);
        return mirrorTiles;
    }

    /// <summary>
    /// Sets the texture on the first of the three names the material has and then stops; if none
    /// match, the material is left untouched.
    /// </summary>
    internal static void SetTexture(Material m, Texture2D t)
    {
        foreach (string property in new string[] { "_BaseTexture", "_BaseMap", "_MainTex" })
        {
            if (m.HasProperty(property))
            {
                m.SetTexture(property, t);
                return;
            }
        }
    }

    /// <summary>
    /// sphereMesh serves as the marker because all four meshes are assigned together; later calls
    /// do nothing.
    /// </summary>
    internal static void LoadPrimitives()
    {
        if (sphereMesh == null)
        {
            sphereMesh = Grab(PrimitiveType.Sphere);
            capsuleMesh = Grab(PrimitiveType.Capsule);
            cylinderMesh = Grab(PrimitiveType.Cylinder);
            cubeMesh = Grab(PrimitiveType.Cube);
        }
    }

    /// <summary>
    /// CreatePrimitive puts a temporary object in the scene. Its shared mesh is a built-in asset
    /// that stays usable after the object is destroyed.
    /// </summary>
    private static Mesh Grab(PrimitiveType type)
    {
        GameObject primitive = GameObject.CreatePrimitive(type);
        Mesh mesh = primitive.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.DestroyImmediate(primitive);
        return mesh;
    }

    /// <summary>
    /// Returns a renamed copy of source. Colour properties take the tint, except emission colours,
    /// which go to black, and names with fresnel or rim, which are kept. Textures are replaced with
    /// white, or black for metallic maps, so the original albedo map no longer darkens the tint;
    /// normal, bump and texcoord textures are kept. Common float properties are then reset, so
    /// callers set their own values after this call.
    /// </summary>
    internal static Material Tint(Material source, Color color, string name)
    {
        Material material = new Material(source);
        material.name = name;
        Shader shader = material.shader;
        // The builder exists only until the first property dump is logged.
        System.Text.StringBuilder log = loggedProps ? null : new System.Text.StringBuilder();
        // A missing shader gives zero properties, so only the float resets below apply.
        int count = shader != null ? shader.GetPropertyCount() : 0;
        for (int index = 0; index < count; index++)
        {
            string property = shader.GetPropertyName(index);
            ShaderPropertyType type = shader.GetPropertyType(index);
            log?.Append(property).Append(':').Append(type).Append(' ');
            // Matching uses lowercase substrings. For example, _EmissionColor falls into the black
            // branch, while _BaseColor takes the tint.
            string lower = property.ToLowerInvariant();
            if (type == ShaderPropertyType.Color)
            {
                if (lower.Contains("emiss"))
                {
                    material.SetColor(property, Color.black);
                }
                else if (!lower.Contains("fresnel") && !lower.Contains("rim"))
                {
                    material.SetColor(property, color);
                }
            }
            else if (type == ShaderPropertyType.Texture && !lower.Contains("normal") && !lower.Contains("bump") && !lower.Contains("texcoord"))
            {
                // White leaves the tint unchanged when multiplied, and black zeroes a metallic
                // map.
                material.SetTexture(property, lower.Contains("metallic") ? Texture2D.blackTexture : Texture2D.whiteTexture);
            }
        }

        if (log != null)
        {
            loggedProps = true;
            Plugin.Log.LogDebug(string.Format("Shader \"{0}\" properties: {1}", shader != null ? shader.name : "null", log));
        }

        // These resets apply to every Tint copy, including the ball and brass materials that Apply
        // changes afterwards.
        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", 0.35f);
        }

        if (material.HasProperty("_Glossiness"))
        {
            material.SetFloat("_Glossiness", 0.35f);
        }

        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", 0f);
        }

        if (material.HasProperty("_NormalStrength"))
        {
            material.SetFloat("_NormalStrength", 0f);
        }

        if (material.HasProperty("_TilingX"))
        {
            material.SetFloat("_TilingX", 1f);
        }

        if (material.HasProperty("_TilingY"))
        {
            material.SetFloat("_TilingY", 1f);
        }

        if (material.HasProperty("_OffsetX"))
        {
            material.SetFloat("_OffsetX", 0f);
        }

        if (material.HasProperty("_OffsetY"))
        {
            material.SetFloat("_OffsetY", 0f);
        }

        return material;
    }

    /// <summary>
    /// Called only on freshly made objects, which have no mesh components yet.
    /// </summary>
    internal static void AddMesh(GameObject go, Mesh mesh, Material material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.On;
    }

    /// <summary>
    /// Returns a snapshot of the direct children, so callers can destroy them while looping.
    /// </summary>
    private static List<Transform> Children(Transform t)
    {
        List<Transform> result = new List<Transform>();
        foreach (Transform child in t)
        {
            result.Add(child);
        }

        return result;
    }
}

/// Dims a light out and turns it off.
public class LightFade : MonoBehaviour
{
    /// <summary>
    /// Fade length in seconds.
    /// </summary>
    public float seconds = 0.3f;

    private float start;

    private float t;

    private Light light;

    /// <summary>
    /// Captures the light's intensity when the component starts, so that intensity has to be set
    /// before then, as BuildConfetti does.
    /// </summary>
    private void Start()
    {
        this.light = this.GetComponent<Light>();
        if (this.light != null)
        {
            this.start = this.light.intensity;
        }
    }

    /// <summary>
    /// Mathf.Lerp clamps its factor to 0–1. With seconds 0.35 and a start of 6, the intensity is 3
    /// at 0.175 s and 0 from 0.35 s on, when the light is also disabled. t keeps growing after
    /// that, but nothing changes. A missing light makes this do nothing.
    /// </summary>
    private void Update()
    {
        if (this.light == null)
        {
            return;
        }

        this.t += Time.deltaTime;
        this.light.intensity = Mathf.Lerp(this.start, 0f, this.t / this.seconds);
        if (this.t >= this.seconds)
        {
            this.light.enabled = false;
        }
    }
}
