// Stand-in for the game's enemies and players (the game can't be had here): enemy parts with stun, freeze and agent
// timers that run down and a health that a hurt lowers; player avatars, their visuals, health and grabber; the local
// PlayerController whose input and speed can be held; the directors that list them; the camera aim.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned = true;
    public Enemy Enemy;
    public void Despawn() => Spawned = false;
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public Transform CenterTransform;
    public EnemyStateStunned StateStunned;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyHealth Health;
    public float FreezeTimer;

    public bool HasStateStunned => StateStunned != null;
    public bool HasRigidbody => Rigidbody != null;
    public bool HasNavMeshAgent => NavMeshAgent != null;

    public void Freeze(float time) => FreezeTimer = time;
    void Update() => FreezeTimer = Mathf.Max(0f, FreezeTimer - Time.deltaTime);
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Set(float time) => stunTimer = time;
    void Update() => stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    void Awake() { if (rb == null) rb = GetComponent<Rigidbody>(); }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float stopTimer;
    public void Stop(float time) => stopTimer = time;
    void Update() => stopTimer = Mathf.Max(0f, stopTimer - Time.deltaTime);
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100, hurtCount;
    public bool dead;
    public Enemy enemy;
    /// <summary>Stub-only: never hurt nor killed.</summary>
    public bool Unhurt => hurtCount == 0 && !dead;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        hurtCount++;
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        if (healthCurrent == 0) Death();
    }

    public void Death()
    {
        if (dead) return;
        dead = true;
        healthCurrent = 0;
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Despawn();
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, isDisabled, deadSet;
    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    /// <summary>The eye the local camera sits at.</summary>
    public Transform localCameraTransform;
    public float tumbleTimer;

    void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
    }
    void OnDestroy() { if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this); }
    void Update() => tumbleTimer = Mathf.Max(0f, tumbleTimer - Time.deltaTime);
    public void Tumble(float time) => tumbleTimer = Mathf.Max(tumbleTimer, time);
}

public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;

    public void Hurt(int damage, bool savingGrace = false)
    {
        if (damage <= 0 || playerAvatar == null || playerAvatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.deadSet = true;
    }
}

// The player's hand: holds one item in front of the eye.
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float grabDisableTimer, holdDistance = 0.7f;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public bool GrabDisabled => grabDisableTimer > 0f;

    public void OverrideGrabDisable(float time) { grabDisableTimer = time; if (time > 0f) Release(); }

    /// <summary>Stub-only: picks the item up (false while grabbing is disabled).</summary>
    public bool Grab(PhysGrabObject item)
    {
        if (item == null || GrabDisabled) return false;
        Release();
        grabbed = true;
        grabbedPhysGrabObject = item;
        item.playerGrabbing.Add(this);
        Mark(item);
        return true;
    }

    /// <summary>Stub-only: lets go of the held item.</summary>
    public void Release()
    {
        PhysGrabObject item = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        if (item == null) return;
        item.playerGrabbing.Remove(this);
        Mark(item);
    }

    static void Mark(PhysGrabObject item)
    {
        item.playerGrabbing.RemoveAll(g => g == null);
        item.grabbed = item.playerGrabbing.Count > 0;
        item.grabbedLocal = item.playerGrabbing.Exists(g => g.playerAvatar != null && g.playerAvatar.isLocal);
    }

    public Vector3 HoldPoint
    {
        get
        {
            Transform eye = playerAvatar != null && playerAvatar.localCameraTransform != null ? playerAvatar.localCameraTransform : transform;
            return eye.position + eye.forward * holdDistance;
        }
    }

    void Update()
    {
        grabDisableTimer = Mathf.Max(0f, grabDisableTimer - Time.deltaTime);
        if (grabbed && (GrabDisabled || grabbedPhysGrabObject == null)) Release();
    }

    void FixedUpdate()
    {
        if (!grabbed || grabbedPhysGrabObject == null) return;
        Rigidbody rb = grabbedPhysGrabObject.rb;
        if (rb != null) { rb.position = HoldPoint; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        else grabbedPhysGrabObject.transform.position = HoldPoint;
    }
}

// The local player's controls: WASD walks the local avatar unless input is disabled.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public float MoveSpeed = 3f, inputDisableTimer, overrideSpeedTimer, overrideSpeedMultiplier = 1f;
    public bool InputDisabled => inputDisableTimer > 0f;
    public bool SpeedOverridden => overrideSpeedTimer > 0f;

    void Awake() => instance = this;

    public void InputDisable(float time) => inputDisableTimer = time;
    public void OverrideSpeed(float speedMultiplier, float time = 0.1f, float lerp = -1f) { overrideSpeedMultiplier = speedMultiplier; overrideSpeedTimer = time; }

    void Update()
    {
        float dt = Time.deltaTime;
        inputDisableTimer = Mathf.Max(0f, inputDisableTimer - dt);
        overrideSpeedTimer = Mathf.Max(0f, overrideSpeedTimer - dt);
        PlayerAvatar me = playerAvatarScript != null ? playerAvatarScript : PlayerAvatar.instance;
        if (me == null || InputDisabled) return;
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += me.transform.forward;
        if (Input.GetKey(KeyCode.S)) move -= me.transform.forward;
        if (Input.GetKey(KeyCode.D)) move += me.transform.right;
        if (Input.GetKey(KeyCode.A)) move -= me.transform.right;
        if (move == Vector3.zero) return;
        float speed = MoveSpeed * (SpeedOverridden ? overrideSpeedMultiplier : 1f);
        me.transform.position += move.normalized * speed * dt;
    }
}

// Carries the main camera (its child) at the local player's eye each LateUpdate, before other scripts.
[DefaultExecutionOrder(-50)]
public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public float aimStopTimer, pitch;

    void Awake() => Instance = this;
    public void OverrideAimStop() => aimStopTimer = 0.1f;
    void Update() => aimStopTimer = Mathf.Max(0f, aimStopTimer - Time.deltaTime);

    void LateUpdate()
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (me == null) return;
        Transform eye = me.localCameraTransform != null ? me.localCameraTransform : me.transform;
        transform.position = eye.position;
        transform.rotation = me.transform.rotation * Quaternion.Euler(pitch, 0f, 0f);
    }
}
