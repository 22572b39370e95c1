using UnityEngine;

namespace DistractionGrenade;

// On the Disco Gun's bullet. It appears at the muzzle of the gun that fired it and learns that
// gun's dance; at its impact the host makes the enemy or player it hit dance, and a disco ball
// rises there on every client.
public class DistractoBullet : MonoBehaviour
{
    // How far from a gun's muzzle a fresh bullet may appear and still count as its shot.
    private const float GunRange = 0.75f;

    // How far from the impact a hit body may be (collider search, then body centres).
    private const float HitReach = 0.35f;
    private const float CentreReach = 1.5f;

    private int danceId = -1;
    private bool learned;
    private bool done;
    private ItemGunBullet bullet;

    private void Awake()
    {
        bullet = GetComponent<ItemGunBullet>();
        Learn();
    }

    private void Start()
    {
        if (!learned) Learn();
        Impact();
    }

    private void Learn()
    {
        DanceVariant gun = DanceVariant.NearestGun(transform.position, GunRange);
        if (gun == null) return;
        danceId = gun.DanceId;
        learned = true;
    }

    // The gun sets hitPosition and bulletHit before the bullet's first frame. A bullet with no
    // Disco Gun's muzzle beside it is left alone.
    private void Impact()
    {
        if (done || !learned || bullet == null || !bullet.bulletHit) return;
        done = true;
        Vector3 at = bullet.hitPosition;

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            FindHit(at, out Enemy enemy, out PlayerAvatar player);
            int index = enemy != null ? SemiFunc.EnemyGetIndex(enemy) : -1;
            if (index >= 0)
                DanceNet.Broadcast(Plugin.Duration.Value, new[] { index }, new int[0], danceId);
            else if (player != null && player.photonView != null)
                DanceNet.Broadcast(Plugin.Duration.Value, new int[0], new[] { player.photonView.ViewID }, danceId);
        }

        DiscoBallEffect.Spawn(at, Plugin.Duration.Value);
    }

    // The enemy or player whose collider is at the impact; failing that, whose centre is nearest.
    private static void FindHit(Vector3 at, out Enemy enemy, out PlayerAvatar player)
    {
        enemy = null;
        player = null;
        foreach (Collider c in Physics.OverlapSphere(at, HitReach, ~0, QueryTriggerInteraction.Ignore))
        {
            EnemyParent ep = c.GetComponentInParent<EnemyParent>();
            if (ep != null && ep.Enemy != null) { enemy = ep.Enemy; return; }
            PlayerAvatar pa = c.GetComponentInParent<PlayerAvatar>();
            if (pa != null && !pa.isDisabled && !pa.deadSet) { player = pa; return; }
        }

        float best = CentreReach;
        if (EnemyDirector.instance != null)
        {
            foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
            {
                if (ep == null || !ep.Spawned || ep.Enemy == null) continue;
                Enemy e = ep.Enemy;
                float d = Vector3.Distance(e.CenterTransform != null ? e.CenterTransform.position : e.transform.position, at);
                if (d < best) { best = d; enemy = e; }
            }
        }
        foreach (PlayerAvatar pa in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(best, at))
        {
            if (pa == null || pa.isDisabled || pa.deadSet) continue;
            // A player's position is at the feet; their middle is about a metre up.
            float d = Vector3.Distance(pa.transform.position + Vector3.up, at);
            if (d < best) { best = d; player = pa; enemy = null; }
        }
    }
}
