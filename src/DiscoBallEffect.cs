/*
 * Spawn creates a standalone object at the given point and Build gives it a spinning ball mesh,
 * its own material copy, a facet flasher with beams, and a point light. Each frame Update raises
 * it over half a second with a slight bob, spins the ball, and fades the glow during the last
 * second. When time reaches the duration it pops confetti and destroys itself, and OnDestroy frees
 * the material copy.
 */
using UnityEngine;

namespace DistractionGrenade;

// A disco ball blasts out of a shot gun: it rises, spins, and throws light
// around until it pops into confetti.
public class DiscoBallEffect : MonoBehaviour
{
    private const float RiseHeight = 1.7f;
    private const float SpinSpeed = 70f;

    // The ball's colours.
    private static readonly Color[] SpotColours =
    {
        new Color(1f, 0.25f, 0.3f), new Color(0.25f, 0.6f, 1f), new Color(1f, 0.9f, 0.25f),
        new Color(0.3f, 1f, 0.45f), new Color(1f, 0.35f, 0.9f), new Color(0.35f, 1f, 1f)
    };

    private float duration;
    private float t;
    private Vector3 startPos;
    private Transform ball;
    private Light glow;
    private bool popped;
    private Material material;

    public static void Spawn(Vector3 position, float duration)
    {
        var go = new GameObject("Disco Ball") { transform = { position = position } };
        var effect = go.AddComponent<DiscoBallEffect>();
        // Durations under one second are raised to one.
        effect.duration = Mathf.Max(1f, duration);
        effect.Build();
    }

    private void Build()
    {
        startPos = transform.position;
        GrenadeLook.LoadPrimitives();
        var go = new GameObject("Ball");
        go.transform.SetParent(transform, false);
        go.transform.localScale = Vector3.one * 0.234f;
        var meshFilter = go.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = GrenadeLook.BallMesh;
        var meshRenderer = go.AddComponent<MeshRenderer>();
        // The material is always a new instance, so emission and flashing never touch the shared
        // material; OnDestroy destroys it.
        material = GrenadeLook.BallMaterial != null ? new Material(GrenadeLook.BallMaterial) : new Material(Shader.Find("Standard"));
        meshRenderer.sharedMaterial = material;
        if (material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", Color.white * 1.8f);
        }

        // The facets glitter between flashes and throw beams from the ball.
        var facets = FacetFlasher.Attach(go, material);
        facets.Flashing = true;
        facets.Interval = 0.10f;
        facets.PerFlash = 6;
        facets.Fade = 0.45f;
        facets.EnableBeams(go.transform, Vector3.zero, 0.5f, 14f, 14f, 8);

        ball = go.transform;

        var lightGo = new GameObject("Glow");
        lightGo.transform.SetParent(transform, false);
        glow = lightGo.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.range = 5f;
        glow.intensity = 1.2f;
        glow.color = Color.white;
        glow.shadows = LightShadows.None;
    }

    private void Update()
    {
        t += Time.deltaTime;

        // Rise, hang, spin, then pop
        float riseT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.5f));
        transform.position = startPos + Vector3.up * (RiseHeight * riseT) + Vector3.up * (0.03f * Mathf.Sin(t * 2f));
        if (ball != null) ball.Rotate(0f, SpinSpeed * Time.deltaTime, 0f, Space.Self);
        // The glow fades in the last second: with duration 3 at t = 2.5, burst is 0.5 and
        // intensity 0.6.
        float burst = riseT * Mathf.Clamp01((duration - t) / 1f);
        if (glow != null) glow.intensity = 1.2f * burst;

        if (t >= duration && !popped)
        {
            // The popped flag keeps the confetti to one burst should Update run again before the
            // object is gone.
            popped = true;
            DistractionGrenadeItem.PopConfetti(transform.position);
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}
