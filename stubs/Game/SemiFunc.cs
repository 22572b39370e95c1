// Stand-in for the game's SemiFunc helpers and HUD singletons (the game can't be had here).
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public static class SemiFunc
{
    static float cursorUnlockedUntil = -1f;
    internal static void ResetStandIn() => cursorUnlockedUntil = -1f;

    public static bool IsMultiplayer() => StandInGame.Multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    // True when the RPC came from the master client.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);

    public static Enemy EnemyGetFromIndex(int index)
    {
        List<EnemyParent> list = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
        if (list == null || index < 0 || index >= list.Count || list[index] == null) return null;
        return list[index].Enemy;
    }

    public static int EnemyGetIndex(Enemy enemy)
    {
        if (enemy == null || EnemyDirector.instance == null) return -1;
        List<EnemyParent> list = EnemyDirector.instance.enemiesSpawned;
        for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].Enemy == enemy) return i;
        return -1;
    }

    public static List<PlayerAvatar> PlayerGetAll()
    {
        var all = new List<PlayerAvatar>();
        if (GameDirector.instance != null) foreach (PlayerAvatar p in GameDirector.instance.PlayerList) if (p != null) all.Add(p);
        return all;
    }

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id)
    {
        foreach (PlayerAvatar p in PlayerGetAll()) if (p.photonView != null && p.photonView.ViewID == id) return p;
        return null;
    }

    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position)
    {
        var near = new List<PlayerAvatar>();
        foreach (PlayerAvatar p in PlayerGetAll()) if (Vector3.Distance(p.transform.position, position) <= range) near.Add(p);
        return near;
    }

    // A screen position in the HUD canvas's units, measured from its lower-left corner.
    public static Vector2 UIMousePosToUIPos(Vector2 mousePosition)
    {
        RectTransform hud = HUDCanvas.instance != null ? HUDCanvas.instance.rect : null;
        if (hud == null) return mousePosition;
        Rect r = hud.rect;
        return new Vector2(mousePosition.x / Mathf.Max(1, Screen.width) * r.width, mousePosition.y / Mathf.Max(1, Screen.height) * r.height);
    }

    public static void CursorUnlock(float time) => cursorUnlockedUntil = Mathf.Max(cursorUnlockedUntil, Time.time + time);
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    public RectTransform rect;
    void Awake() { instance = this; if (rect == null) rect = transform as RectTransform; }
}

public class MenuHolder : MonoBehaviour
{
    public static MenuHolder instance;
    void Awake() => instance = this;
}

// The menu pointer, kept at the mouse on the HUD.
public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    void Awake() => instance = this;

    void LateUpdate()
    {
        RectTransform hud = HUDCanvas.instance != null ? HUDCanvas.instance.rect : null;
        if (hud == null) return;
        Vector2 at = SemiFunc.UIMousePosToUIPos(Input.mousePosition) + hud.rect.min;
        transform.position = hud.TransformPoint(new Vector3(at.x, at.y, 0f));
    }
}

public class ChatUI : MonoBehaviour
{
    public static ChatUI instance;
    public TMP_Text chatText;
    void Awake() => instance = this;
}
