using UnityEngine;

namespace DistractionGrenade;

// While the local player dances, the view leaves first person and looks at their avatar from a
// little behind and above, so they watch their own dance. Back to the normal view when the
// window ends (by DanceNet.Now) or on Stop. Runs after the dance driver has posed the body.
[DefaultExecutionOrder(31000)]
public class DanceCamera : MonoBehaviour
{
    private const float Back = 2.2f;
    private const float Above = 0.9f;
    private const float LookHeight = 1.1f;

    private static DanceCamera instance;

    private double start;
    private float duration;
    private bool active;

    // The camera we moved, and its own pose to put back.
    private Transform moved;
    private Vector3 savedPosition;
    private Quaternion savedRotation;

    internal static bool Active => instance != null && instance.active;

    // The dance itself is the driver's business; the view only needs the window.
    public static void Begin(float duration, double start, int danceId)
    {
        if (instance == null)
        {
            var go = new GameObject("Disco Dance Camera");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<DanceCamera>();
        }
        instance.duration = duration;
        instance.start = start;
        instance.active = true;
    }

    public static void Stop()
    {
        if (instance != null) instance.Release();
    }

    private void LateUpdate()
    {
        if (!active) return;
        if (DanceNet.Now >= start + duration)
        {
            Release();
            return;
        }
        PlayerAvatar me = PlayerAvatar.instance;
        Camera cam = Camera.main;
        if (me == null || cam == null) return;

        Transform t = cam.transform;
        if (t != moved)
        {
            Restore();
            moved = t;
            savedPosition = t.localPosition;
            savedRotation = t.localRotation;
        }

        // Behind the avatar's facing, a little above, looking at its chest.
        Vector3 focus = me.transform.position + Vector3.up * LookHeight;
        Vector3 behind = Vector3.ProjectOnPlane(-me.transform.forward, Vector3.up);
        if (behind.sqrMagnitude < 0.0001f) behind = Vector3.back;
        Vector3 eye = focus + behind.normalized * Back + Vector3.up * Above;
        // Walls between the avatar and the eye pull the view in.
        Vector3 toEye = eye - focus;
        if (Physics.Raycast(focus, toEye.normalized, out RaycastHit hit, toEye.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            eye = focus + toEye.normalized * Mathf.Max(0.3f, hit.distance - 0.2f);
        t.position = eye;
        t.rotation = Quaternion.LookRotation(focus - eye, Vector3.up);
    }

    private void Release()
    {
        active = false;
        Restore();
    }

    private void Restore()
    {
        if (moved != null)
        {
            moved.localPosition = savedPosition;
            moved.localRotation = savedRotation;
        }
        moved = null;
    }
}
