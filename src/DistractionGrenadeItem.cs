using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace DistractionGrenade;

// The Distraction Grenade: pulling the pin (its ItemToggle) lights the spark on its fuse,
// and when the fuse runs out the host makes everyone within Radius dance with the
// grenade's dance. Confetti pops on every client and the grenade is used up.
public class DistractionGrenadeItem : MonoBehaviour
{
    // Seconds from the pin to the blast; the builder copies the vanilla grenade's.
    public float FuseSeconds = 3f;

    private ItemToggle toggle;
    private PhotonView photonView;
    private DanceVariant variant;

    private GameObject spark;
    private Transform mesh;
    private Transform[] hoppers;
    private Vector3[] hopBase;
    private Quaternion meshBaseRot;

    private bool armed;
    private bool fired;
    private float fuse;

    private float kickTimer;
    private float kickLength = 1f;
    private float kickSpin;

    private void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        photonView = GetComponent<PhotonView>();
        variant = GetComponent<DanceVariant>();

        Transform s = transform.Find("Fuse/Spark");
        if (s != null) spark = s.gameObject;

        // The ball spins; it hops together with its cap, neck and fuse.
        mesh = transform.Find("Mesh");
        if (mesh != null) meshBaseRot = mesh.localRotation;
        var parts = new List<Transform>();
        foreach (string name in new[] { "Mesh", "Cap", "Neck", "Fuse" })
        {
            Transform t = transform.Find(name);
            if (t != null) parts.Add(t);
        }
        hoppers = parts.ToArray();
        hopBase = new Vector3[hoppers.Length];
        for (int i = 0; i < hoppers.Length; i++) hopBase[i] = hoppers[i].localPosition;
    }

    // The grenade kicks for the given seconds: a hop and a spin of its ball that die away.
    public void Kick(float seconds)
    {
        kickTimer = seconds;
        kickLength = Mathf.Max(0.01f, seconds);
    }

    private void Update()
    {
        // The toggle state reaches every client, so the spark lights everywhere.
        if (!armed && toggle != null && toggle.toggleState) Arm();

        if (armed && !fired)
        {
            fuse -= Time.deltaTime;
            if (fuse <= 0f && SemiFunc.IsMasterClientOrSingleplayer()) GoOff();
        }

        KickUpdate();
    }

    private void Arm()
    {
        armed = true;
        fuse = FuseSeconds;
        if (spark != null) spark.SetActive(true);
    }

    // Host only: who is near dances, confetti everywhere, and the grenade is gone.
    private void GoOff()
    {
        fired = true;
        Vector3 centre = transform.position;
        float radius = Plugin.Radius.Value;

        var enemyIds = new List<int>();
        if (Plugin.AffectEnemies.Value && EnemyDirector.instance != null)
        {
            foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
            {
                if (ep == null || !ep.Spawned || ep.Enemy == null) continue;
                Enemy e = ep.Enemy;
                Vector3 at = e.CenterTransform != null ? e.CenterTransform.position : e.transform.position;
                if (Vector3.Distance(at, centre) > radius) continue;
                int idx = SemiFunc.EnemyGetIndex(e);
                if (idx >= 0 && !enemyIds.Contains(idx)) enemyIds.Add(idx);
            }
        }

        var playerIds = new List<int>();
        if (Plugin.AffectPlayers.Value)
        {
            foreach (PlayerAvatar pa in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(radius, centre))
            {
                if (pa == null || pa.isDisabled || pa.deadSet || pa.photonView == null) continue;
                if (!playerIds.Contains(pa.photonView.ViewID)) playerIds.Add(pa.photonView.ViewID);
            }
        }

        if (enemyIds.Count > 0 || playerIds.Count > 0)
        {
            DanceNet.Broadcast(Plugin.Duration.Value, enemyIds.ToArray(), playerIds.ToArray(),
                variant != null ? variant.DanceId : -1);
        }

        // Every client pops the confetti and lets its copy of the grenade go.
        if (SemiFunc.IsMultiplayer() && photonView != null)
            photonView.RPC(nameof(GoneRPC), RpcTarget.All, centre);
        else
            GoneRPC(centre);
    }

    [PunRPC]
    public void GoneRPC(Vector3 position, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        fired = true;
        PopConfetti(position);
        Destroy(gameObject);
    }

    // An active copy of the confetti template at this place, removed once its flakes are
    // down. The template sits under the inactive prefab holder, so the copy goes to the
    // scene root.
    public static void PopConfetti(Vector3 position)
    {
        GameObject template = GrenadeLook.ConfettiTemplate;
        if (template == null) return;
        GameObject pop = Instantiate(template, position, Quaternion.identity);
        pop.name = "Distraction Confetti (pop)";
        pop.SetActive(true);
        float life = 0f;
        foreach (ParticleSystem ps in pop.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            life = Mathf.Max(life, main.duration + main.startLifetime.constantMax);
        }
        Destroy(pop, life + 0.5f);
    }

    private void KickUpdate()
    {
        if (kickTimer <= 0f) return;
        kickTimer -= Time.deltaTime;
        // 1 at the kick, 0 at its end.
        float left = Mathf.Clamp01(kickTimer / kickLength);
        float elapsed = kickLength - Mathf.Max(0f, kickTimer);
        // Three quick hops of up to 6 cm and a spin from 900 deg/s, both dying away.
        float hop = 0.06f * left * Mathf.Abs(Mathf.Sin(elapsed * Mathf.PI * 3f / kickLength));
        kickSpin += 900f * left * Time.deltaTime;
        if (kickTimer <= 0f)
        {
            hop = 0f;
            kickSpin = 0f;
        }
        for (int i = 0; i < hoppers.Length; i++)
        {
            if (hoppers[i] != null) hoppers[i].localPosition = hopBase[i] + Vector3.up * hop;
        }
        if (mesh != null) mesh.localRotation = Quaternion.AngleAxis(kickSpin, Vector3.up) * meshBaseRot;
    }
}
