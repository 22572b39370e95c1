// Stand-in for the game's weapons (the game can't be had here): HurtCollider hurting, stunning or killing what is
// inside its box, the gun firing its bullet prefab along a raycast from its muzzle, the bullet, the grenade.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
    public bool playerLogic = true, playerKill, enemyLogic = true, enemyStun, enemyKill;
    public int playerDamage = 10, enemyDamage = 10;
    public float playerTumbleTime, playerStunTime, enemyStunTime = 3f;
    /// <summary>Seconds before the same target can be hit again.</summary>
    public float hitCooldown = 1f;
    /// <summary>Stub-only: above zero, targets within this distance of the centre are hit instead of inside the box.</summary>
    public float radius;
    readonly Dictionary<Object, float> lastHit = new Dictionary<Object, float>();

    void OnEnable() { lastHit.Clear(); }

    void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (enemyLogic && EnemyDirector.instance != null)
            foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned.ToArray())
            {
                if (ep == null || !ep.Spawned || ep.Enemy == null || transform.IsChildOf(ep.transform)) continue;
                if (Touches(StandInGame.BodyBounds(ep.Enemy)) && Ready(ep.Enemy)) HitEnemy(ep.Enemy);
            }
        if (playerLogic && GameDirector.instance != null)
            foreach (PlayerAvatar pa in GameDirector.instance.PlayerList.ToArray())
            {
                if (pa == null || pa.isDisabled || pa.deadSet || transform.IsChildOf(pa.transform)) continue;
                if (Touches(StandInGame.BodyBounds(pa)) && Ready(pa)) HitPlayer(pa);
            }
    }

    bool Touches(Bounds b)
    {
        if (radius > 0f) return (b.ClosestPoint(transform.position) - transform.position).sqrMagnitude <= radius * radius;
        var box = GetComponent<Collider>();
        Bounds me = box != null ? box.bounds : new Bounds(transform.position, transform.lossyScale);
        Vector3 lo = me.min, hi = me.max, l2 = b.min, h2 = b.max;
        return lo.x <= h2.x && hi.x >= l2.x && lo.y <= h2.y && hi.y >= l2.y && lo.z <= h2.z && hi.z >= l2.z;
    }

    bool Ready(Object target)
    {
        if (lastHit.TryGetValue(target, out float t) && Time.time - t < hitCooldown) return false;
        lastHit[target] = Time.time;
        return true;
    }

    void HitEnemy(Enemy e)
    {
        Vector3 dir = (StandInGame.BodyBounds(e).center - transform.position).normalized;
        if (e.Health != null)
        {
            if (enemyKill) e.Health.Death();
            else if (enemyDamage > 0) e.Health.Hurt(enemyDamage, dir);
        }
        if (enemyStun && e.HasStateStunned) e.StateStunned.Set(enemyStunTime);
    }

    void HitPlayer(PlayerAvatar pa)
    {
        if (pa.playerHealth != null)
        {
            if (playerKill) pa.playerHealth.Hurt(pa.playerHealth.health);
            else if (playerDamage > 0) pa.playerHealth.Hurt(playerDamage);
        }
        if (playerTumbleTime > 0f) pa.Tumble(playerTumbleTime);
        if (playerStunTime > 0f && pa.isLocal && PlayerController.instance != null) PlayerController.instance.InputDisable(playerStunTime);
    }
}

public class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle, gunTrigger;
    public GameObject bulletPrefab;
    public float batteryDrain = 25f, gunRange = 50f;
    public bool batteryDrainFullBar;
    public int batteryDrainFullBars = 1;
    public Sound soundShoot = new Sound(), soundShootGlobal = new Sound(), soundNoAmmoClick = new Sound();
    ItemBattery battery;
    ItemToggle toggle;
    PhotonView photonView;
    bool lastToggle;

    void Awake() { battery = GetComponent<ItemBattery>(); toggle = GetComponent<ItemToggle>(); photonView = GetComponent<PhotonView>(); }
    void Start() { if (toggle != null) lastToggle = toggle.toggleState; }

    // Each flip of the toggle (a click while held) is a pull of the trigger.
    void Update()
    {
        if (toggle == null || toggle.toggleState == lastToggle) return;
        lastToggle = toggle.toggleState;
        if (SemiFunc.IsMasterClientOrSingleplayer()) Shoot();
    }

    /// <summary>Fires when the battery has the charge (false, and a click, otherwise).</summary>
    public bool Shoot()
    {
        Vector3 from = gunMuzzle != null ? gunMuzzle.position : transform.position;
        Vector3 dir = gunMuzzle != null ? gunMuzzle.forward : transform.forward;
        if (battery != null)
        {
            float cost = batteryDrainFullBar ? 100f / Mathf.Max(1, battery.batteryBars) * batteryDrainFullBars : batteryDrain;
            if (battery.batteryLife <= 0f || battery.batteryLife + 0.01f < cost) { soundNoAmmoClick.Play(from); return false; }
            battery.Drain(cost);
        }
        bool hit = FindHit(from, dir, out Vector3 point);
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC(nameof(ShootBulletRPC), RpcTarget.All, point, hit);
        else ShootBulletRPC(point, hit);
        return true;
    }

    // The first collider along the barrel that isn't part of this gun.
    bool FindHit(Vector3 from, Vector3 dir, out Vector3 point)
    {
        Vector3 o = from;
        for (int i = 0; i < 8; i++)
        {
            float left = gunRange - Vector3.Distance(from, o);
            if (left <= 0f || !Physics.Raycast(o, dir, out RaycastHit h, left, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) break;
            if (!h.transform.IsChildOf(transform)) { point = h.point; return true; }
            o = h.point + dir * 0.01f;
        }
        point = from + dir * gunRange;
        return false;
    }

    [PunRPC]
    public void ShootBulletRPC(Vector3 hitPosition, bool hit, PhotonMessageInfo info = default)
    {
        Vector3 at = gunMuzzle != null ? gunMuzzle.position : transform.position;
        soundShoot.Play(at);
        soundShootGlobal.Play(at);
        if (bulletPrefab == null) return;
        GameObject b = Instantiate(bulletPrefab, at, gunMuzzle != null ? gunMuzzle.rotation : transform.rotation);
        var bullet = b.GetComponent<ItemGunBullet>();
        if (bullet == null) return;
        bullet.hitPosition = hitPosition;
        bullet.bulletHit = hit;
        bullet.ActivateAll();
    }
}

public class ItemGunTranq : MonoBehaviour { }

// Spawned at the muzzle; its hurt collider moves to the hit point for a moment, then the bullet goes.
public class ItemGunBullet : MonoBehaviour
{
    public Vector3 hitPosition;
    public bool bulletHit, activated;
    public HurtCollider hurtCollider;
    public GameObject hitEffect;
    public float hurtTime = 0.2f, lifetime = 1f;
    float t;

    public void ActivateAll()
    {
        activated = true;
        t = 0f;
        if (hurtCollider != null)
        {
            hurtCollider.transform.position = hitPosition;
            hurtCollider.gameObject.SetActive(bulletHit);
        }
        if (hitEffect != null)
        {
            hitEffect.transform.position = hitPosition;
            hitEffect.SetActive(bulletHit);
        }
    }

    void Update()
    {
        if (!activated) return;
        t += Time.deltaTime;
        if (t >= hurtTime && hurtCollider != null) hurtCollider.gameObject.SetActive(false);
        if (t >= lifetime) Destroy(gameObject);
    }
}

// Armed by its toggle; after tickTime it goes off (its explosion hurts and stuns what is near) and is used up.
public class ItemGrenade : MonoBehaviour
{
    public float tickTime = 3f, timer;
    public bool isActive, exploded;
    public GameObject explosionPrefab;
    ItemToggle toggle;

    void Awake() => toggle = GetComponent<ItemToggle>();

    void Update()
    {
        if (!isActive && toggle != null && toggle.toggleState) { isActive = true; timer = tickTime; }
        if (!isActive || exploded) return;
        timer -= Time.deltaTime;
        if (timer <= 0f) Explode();
    }

    public void Explode()
    {
        if (exploded) return;
        exploded = true;
        if (explosionPrefab != null) Destroy(Instantiate(explosionPrefab, transform.position, Quaternion.identity), 0.3f);
        Destroy(gameObject);
    }
}
