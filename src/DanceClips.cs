/*
 * Loads a binary library of dance animations from the plugin folder, keeps a built-in dance as the
 * fallback for any unknown id, and streams each dance's OGG music on demand through a coroutine.
 * DanceLibrary.Load fills the static Clips list, whose positions are the dance ids that Get,
 * IndexOf, Allowed and PickRandom work with, and it sets the folder that LoadMusic later reads, so
 * Load has to run before any Prefetch. DanceMenu is a persistent singleton: Open builds the panel
 * if needed and shows it, Update handles pointer, wheel and keys each frame, Refilter narrows the
 * allowed ids by the typed text, and Pick hands the chosen id to the DanceVariant it was opened
 * for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DistractionGrenade
{
    // ---- Library on disk: <plugin>/dances.bin ------
    internal class DanceClip
    {
        /// <summary>
        /// Matched by IndexOf and used as the music file name, &lt;Key&gt;.ogg.
        /// </summary>
        public string Key;
        public string Name;
        /// <summary>
        /// Load skips clips whose Loop is 0.1 or less, and the built-in dance treats a quarter of
        /// it as one beat.
        /// </summary>
        public float Loop;
        /// <summary>
        /// Frames are stored flat, one row of Channels values per frame, and Load keeps only clips
        /// with at least 21 channels.
        /// </summary>
        public int Fps, FrameCount, Channels;
        /// <summary>
        /// Holds FrameCount * Channels values.
        /// </summary>
        public float[] Frames;
        public float OffsetSeconds;      // per-dance music timing correction
        public AudioClip Music;          // lazy-loaded from <plugin>/dances/<Key>.ogg
        /// <summary>
        /// Set when a load starts so Prefetch starts only one, and cleared again only when the
        /// request fails, which allows a retry.
        /// </summary>
        public bool MusicRequested;
        public bool Detach;              // bit 0 of the flags in DNC2 files

        /// <summary>
        /// Row-major lookup: with 21 channels, frame 2, channel 5 reads index 2 * 21 + 5 = 47.
        /// </summary>
        public float Ch(int frame, int ch) { return Frames[frame * Channels + ch]; }
    }

    internal static class DanceLibrary
    {
        /// <summary>
        /// A clip's position in this list is its dance id everywhere else.
        /// </summary>
        public static readonly List<DanceClip> Clips = new List<DanceClip>();
        /// <summary>
        /// Set by Load and read by LoadMusic to find the dances subfolder.
        /// </summary>
        private static string dir;
        /// <summary>
        /// Created on first use of Builtin and cached.
        /// </summary>
        private static DanceClip builtin;

        public static int Count { get { return Clips.Count; } }

        // Called once we know the plugin's folder. A file that can't be read leaves the library empty.
        public static void Load(string pluginDir)
        {
            dir = pluginDir;
            // Clearing first means calling Load again replaces the list instead of adding to it.
            Clips.Clear();
            string path = Path.Combine(pluginDir, "dances.bin");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("No dance library at " + path + "; only the built-in dance is available.");
                return;
            }
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    // Four ASCII bytes pick the format; anything other than the two known tags
                    // aborts into the catch below.
                    string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                    if (magic != "DNC1" && magic != "DNC2")
                        throw new InvalidDataException("bad header");
                    // DNC2 adds one Int32 of flags per clip, right after Channels.
                    bool hasFlags = magic == "DNC2";
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        DanceClip c = new DanceClip();
                        // Both strings are UTF-8 with a UInt16 byte-length prefix.
                        c.Key = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
                        c.Name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
                        c.Loop = r.ReadSingle();
                        c.Fps = r.ReadInt32();
                        c.FrameCount = r.ReadInt32();
                        c.Channels = r.ReadInt32();
                        if (hasFlags)
                        {
                            int flags = r.ReadInt32();
                            c.Detach = (flags & 1) != 0;
                        }
                        c.Frames = new float[c.FrameCount * c.Channels];
                        // Floats are copied as raw bytes in the platform's byte order; BlockCopy
                        // copies only raw.Length bytes, so a short read leaves the remaining
                        // values zero.
                        byte[] raw = r.ReadBytes(c.Frames.Length * 4);
                        Buffer.BlockCopy(raw, 0, c.Frames, 0, raw.Length);
                        // A rejected clip has still been read in full, so the stream stays aligned
                        // for the next one, but ids then count only the kept clips, not file
                        // positions.
                        if (c.FrameCount > 1 && c.Channels >= 21 && c.Loop > 0.1f)
                            Clips.Add(c);
                    }
                }
                Plugin.Log.LogInfo(string.Format("Dance library: {0} dances.", Clips.Count));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not read the dance library: " + ex.Message);
                // Drops any clips added before the error, so a damaged file leaves an empty
                // library rather than a partial one.
                Clips.Clear();
            }
        }

        /// <summary>
        /// The clip is built once, so OffsetSeconds keeps the ClipOffsetBeats value seen at first
        /// access: with 2 beats it is 2 * (1.8565 / 4) ≈ 0.93 seconds.
        /// </summary>
        public static DanceClip Builtin
        {
            get
            {
                if (builtin == null)
                {
                    float loop = 1.8565f;
                    builtin = new DanceClip
                    {
                        Key = "builtin", Name = "Distraction",
                        Loop = loop, Fps = 30, FrameCount = DanceData.FrameCount, Channels = DanceData.Channels,
                        Frames = DanceData.Frames,
                        OffsetSeconds = Plugin.ClipOffsetBeats.Value * (loop / 4f),
                    };
                }
                // Music is refreshed on every access, so it follows whatever Plugin.DanceClip
                // currently holds.
                builtin.Music = Plugin.DanceClip;
                return builtin;
            }
        }

        public static DanceClip Get(int id)
        {
            // Any out-of-range id, including the -1 that PickRandom and IndexOf return, falls back
            // to the built-in dance, so this never returns null.
            return (id >= 0 && id < Clips.Count) ? Clips[id] : Builtin;
        }

        // Case-insensitive, ignores punctuation and spacing - so "superfreak", "Super Freak" and
        // "Super_Freak!" all find the same dance.
        public static int IndexOf(string keyOrName)
        {
            if (string.IsNullOrEmpty(keyOrName)) return -1;
            string want = Normalize(keyOrName);
            // Exact matches on key or name across every clip win before any partial match, so a
            // full name is never shadowed by an earlier clip that merely contains it.
            for (int i = 0; i < Clips.Count; i++)
                if (Normalize(Clips[i].Key) == want || Normalize(Clips[i].Name) == want) return i;
            for (int i = 0; i < Clips.Count; i++)
                if (Normalize(Clips[i].Name).Contains(want)) return i;      // partial name match
            return -1;
        }

        /// <summary>
        /// Lower-cases and keeps only letters and digits: "Super_Freak!" becomes "superfreak".
        /// </summary>
        private static string Normalize(string s)
        {
            StringBuilder sb = new StringBuilder();
            string low = s.ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char c = low[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        // What this player's menu offers. "all", or a comma-separated list of keys or names.
        public static List<int> Allowed()
        {
            List<int> allowed = new List<int>();
            // A missing config entry is treated the same as "all".
            string sel = Plugin.AllowedDances != null ? Plugin.AllowedDances.Value : "all";
            if (string.IsNullOrWhiteSpace(sel) || sel.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 0; i < Clips.Count; i++) allowed.Add(i);
                return allowed;
            }
            foreach (string tok in sel.Split(','))
            {
                int id = IndexOf(tok.Trim());
                // Order follows the tokens in the setting, and a dance named twice is listed once.
                if (id >= 0 && !allowed.Contains(id)) allowed.Add(id);
            }
            // With an empty library this still yields an empty list.
            if (allowed.Count == 0)
            {
                Plugin.Log.LogWarning("Dances.Allowed matched nothing (\"" + sel + "\"); using every dance.");
                for (int i = 0; i < Clips.Count; i++) allowed.Add(i);
            }
            return allowed;
        }

        public static int PickRandom()
        {
            List<int> ok = Allowed();
            // Returns -1 when nothing is allowed, which Get turns into the built-in dance.
            return ok.Count > 0 ? ok[UnityEngine.Random.Range(0, ok.Count)] : -1;
        }

        // ---- Music -------------------------------------------------------------
        public static void Prefetch(int id)
        {
            DanceClip c = Get(id);
            // The built-in dance takes its music from the plugin, and a clip that already has
            // music or has a load in flight is left alone.
            if (c == null || c == Builtin || c.Music != null || c.MusicRequested) return;
            // The coroutine needs a live MonoBehaviour to run on.
            if (Plugin.Instance == null) return;
            // Marked before starting so a second call in the same frame does not start another
            // load.
            c.MusicRequested = true;
            Plugin.Instance.StartCoroutine(LoadMusic(c));
        }

        private static IEnumerator LoadMusic(DanceClip c)
        {
            string path = Path.Combine(dir, "dances");
            path = Path.Combine(path, c.Key + ".ogg");
            // A missing file leaves MusicRequested set, so later Prefetch calls do not look for it
            // again.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("No music for dance \"" + c.Name + "\" at " + path + ".");
                yield break;
            }
            // UnityWebRequest wants a URI with forward slashes; bare Windows backslash paths confuse it
            string uri = "file:///" + path.Replace("\\", "/");
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                // OGG stays compressed in memory. Needs UnityWebRequestAudioModule.
                ((DownloadHandlerAudioClip)req.downloadHandler).compressed = true;
                // The coroutine resumes only once the request has finished.
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Could not load music for \"" + c.Name + "\": " + req.error);
                    // Cleared so a later Prefetch can try again.
                    c.MusicRequested = false;
                    yield break;
                }
                c.Music = DownloadHandlerAudioClip.GetContent(req);
                c.Music.name = "Dance " + c.Key;
            }
        }
    }

    // ---- In-game picker ------------------------------------------------------
    // Shows the dance names and lets you type to search. Joins the HUD canvas (HUDCanvas.instance)
    // when it can, next to the game's menu cursor, and otherwise keeps its own overlay canvas.
    public class DanceMenu : MonoBehaviour
    {
        /// <summary>
        /// Number of visible rows; lists longer than this scroll.
        /// </summary>
        private const int RowCount = 12;
        private const float RowHeight = 34f;
        private const float PanelWidth = 560f;
        /// <summary>
        /// One menu is shared by every item that opens it.
        /// </summary>
        private static DanceMenu instance;

        private static readonly Color Accent = new Color(0.86f, 0.55f, 1f);
        private static readonly Color Border = new Color(0.62f, 0.20f, 0.95f);
        private static readonly Color Backdrop = new Color(0.12f, 0.04f, 0.20f);
        private static readonly Color Dim = new Color(0.86f, 0.80f, 0.90f);
        private static readonly Color Faint = new Color(0.60f, 0.50f, 0.70f);

        /// <summary>
        /// The item being edited; the menu counts as open exactly while this is set.
        /// </summary>
        private DanceVariant target;
        private GameObject panel;
        private TMP_Text title, subtitle, query, footer, count;
        private TMP_Text[] rows;
        private Image[] rowBacks;
        private string search = "";
        /// <summary>
        /// Dance ids that pass the allow list and the search, sorted by name.
        /// </summary>
        private List<int> matches = new List<int>();
        /// <summary>
        /// selected and scroll are positions in matches, not dance ids; scroll is the match shown
        /// in the top row.
        /// </summary>
        private int selected, scroll;
        /// <summary>
        /// Countdown for hold-to-repeat on the arrow keys.
        /// </summary>
        private float repeatTimer;
        /// <summary>
        /// Frame the menu opened on, so that frame's click is ignored.
        /// </summary>
        private int openedFrame;
        private Vector3 lastMouse;
        /// <summary>
        /// Visible row under the pointer, or -1.
        /// </summary>
        private int hoverRow = -1;
        private readonly RectTransform[] rowRects = new RectTransform[RowCount];
        private RectTransform panelRect;
        private TMP_FontAsset font;
        private Material fontMaterial;
        /// <summary>
        /// Chooses how Under maps the pointer: through the HUD canvas, or plainly on the menu's own
        /// canvas.
        /// </summary>
        private bool inHud;
        private Renderer[] cursorRenderers;
        private int[] cursorOrders;
        private bool loggedCursor;
        private bool loggedParent;

        /// <summary>
        /// Tied to target rather than to the panel being active; Update closes the menu when the
        /// panel is gone or hidden.
        /// </summary>
        public static bool IsOpen { get { return instance != null && instance.target != null; } }

        private const string FooterText = "TYPE TO SEARCH    CLICK OR ENTER PICK    ESC OR CLICK OUTSIDE CLOSE";

        public static void Open(DanceVariant variant)
        {
            if (variant == null) return;
            if (instance == null)
            {
                GameObject o = new GameObject("Disco Dance Menu");
                // The object survives level changes, though a panel moved onto the HUD may not,
                // which the branch below handles.
                UnityEngine.Object.DontDestroyOnLoad(o);
                instance = o.AddComponent<DanceMenu>();
                instance.Build();
            }
            else if (instance.panel == null)
            {
                // The panel went with the level change: build fresh rather than reusing a dead one
                instance.Build();
            }
            // Show runs on every Open, so reopening resets the search and reselects the item's
            // current dance.
            instance.Show(variant);
        }

        public static void Close()
        {
            if (instance != null) instance.Hide();
        }

        /// <summary>
        /// Builds the whole panel once and leaves it hidden; a running top offset stacks the title,
        /// subtitle, search box, rows and footer downward from the panel's top edge.
        /// </summary>
        private void Build()
        {
            FindFont();
            // The own overlay canvas, drawn at order 500 and scaled against 1920x1080, is added
            // only once because the object persists.
            if (GetComponent<Canvas>() == null)
            {
                Canvas c = gameObject.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 500;
                CanvasScaler s = gameObject.AddComponent<CanvasScaler>();
                s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                s.referenceResolution = new Vector2(1920, 1080);
                s.matchWidthOrHeight = 0.5f;
            }
            float height = 618f;

            panel = new GameObject("Panel");
            panel.transform.SetParent(transform, false);
            panelRect = panel.AddComponent<RectTransform>();
            panelRect.sizeDelta = new Vector2(PanelWidth, height);
            panelRect.anchoredPosition = Vector2.zero;
            // The outer image shows as a 3-pixel border around the inner backdrop, which is inset
            // by that much.
            panel.AddComponent<Image>().color = new Color(Border.r, Border.g, Border.b, 0.95f);
            GameObject inner = Child(panel, "Inner");
            RectTransform ir = inner.GetComponent<RectTransform>();
            ir.anchorMin = Vector2.zero;
            ir.anchorMax = Vector2.one;
            ir.offsetMin = new Vector2(3, 3);
            ir.offsetMax = new Vector2(-3, -3);
            inner.AddComponent<Image>().color = new Color(Backdrop.r, Backdrop.g, Backdrop.b, 0.94f);

            float top = -22f;
            title = Text(panel, "Title", "CHOOSE YOUR DANCE", 30f, Accent, TextAlignmentOptions.Top, top, 36f);
            top -= 38f;
            subtitle = Text(panel, "Subtitle", "", 18f, Faint, TextAlignmentOptions.Top, top, 24f);
            top -= 34f;

            // The query box - a highlighted strip with a caret
            GameObject box = Child(panel, "Search");
            RectTransform br = box.GetComponent<RectTransform>();
            br.anchorMin = new Vector2(0, 1);
            br.anchorMax = new Vector2(1, 1);
            br.pivot = new Vector2(0.5f, 1);
            br.offsetMin = new Vector2(24f, top - 40f);
            br.offsetMax = new Vector2(-24f, top);
            box.AddComponent<Image>().color = new Color(Accent.r, Accent.g, Accent.b, 0.12f);
            query = Text(box, "Query", "", 24f, Color.white, TextAlignmentOptions.Left, 0f, 40f);
            RectTransform qr = query.rectTransform;
            qr.anchorMin = Vector2.zero; qr.anchorMax = Vector2.one;
            qr.offsetMin = new Vector2(12f, 0f); qr.offsetMax = new Vector2(-12f, 0f);
            top -= 52f;

            rows = new TMP_Text[RowCount];
            rowBacks = new Image[RowCount];
            for (int i = 0; i < RowCount; i++)
            {
                GameObject row = Child(panel, "Row " + i);
                RectTransform rr = row.GetComponent<RectTransform>();
                rr.anchorMin = new Vector2(0, 1);
                rr.anchorMax = new Vector2(1, 1);
                rr.pivot = new Vector2(0.5f, 1);
                // Rows are RowHeight apart, one under another; their rects are kept so Update can
                // hit-test them.
                rr.offsetMin = new Vector2(24f, top - RowHeight);
                rr.offsetMax = new Vector2(-24f, top);
                rowRects[i] = rr;
                rowBacks[i] = row.AddComponent<Image>();
                // Rows start with no highlight; Redraw colours the selected one.
                rowBacks[i].color = Color.clear;
                rows[i] = Text(row, "Label", "", 22f, Dim, TextAlignmentOptions.Left, 0f, RowHeight);
                RectTransform lr = rows[i].rectTransform;
                lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
                lr.offsetMin = new Vector2(14f, 0f); lr.offsetMax = new Vector2(-14f, 0f);
                top -= RowHeight;
            }
            top -= 10f;
            count = Text(panel, "Count", "", 16f, Faint, TextAlignmentOptions.TopRight, top, 22f);
            count.rectTransform.offsetMax = new Vector2(-28f, count.rectTransform.offsetMax.y);
            // Count and footer sit on the same line, the count right-aligned and the footer
            // centred.
            footer = Text(panel, "Footer", FooterText, 16f, Faint, TextAlignmentOptions.Top, top, 22f);

            panel.SetActive(false);
        }

        // The font the chat's text uses; failing that, any TMP font that is loaded.
        private void FindFont()
        {
            try
            {
                // Any exception while reaching the chat UI is swallowed and the search of loaded
                // fonts below is used instead; if no font is found, font stays null and Show tries
                // again.
                if (ChatUI.instance != null && ChatUI.instance.chatText != null && ChatUI.instance.chatText.font != null)
                {
                    font = ChatUI.instance.chatText.font;
                    fontMaterial = null;
                    return;
                }
            }
            catch (Exception) { }
            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (fonts != null && fonts.Length > 0) font = fonts[0];
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<RectTransform>();
            return go;
        }

        /// <summary>
        /// Places a label across the parent's width with 24-pixel side margins, top pixels below
        /// its top edge and height tall, and gives it the chosen font when there is one.
        /// </summary>
        private TMP_Text Text(GameObject parent, string name, string text, float size, Color color, TextAlignmentOptions align, float top, float height)
        {
            GameObject go = Child(parent, name);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            rt.offsetMin = new Vector2(24f, top - height);
            rt.offsetMax = new Vector2(-24f, top);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            // Labels do not take raycasts; Update does all hit-testing itself through Under.
            t.raycastTarget = false;
            return t;
        }

        // Move over the HUD canvas so the panel renders and scales with it. Parent it to the menu
        // holder when the holder lives on this canvas, else to the cursor's parent on the canvas,
        // else to the canvas itself. Reset the panel's anchors and scale, and place it just before
        // the cursor when they share a parent, otherwise last.
        private void AttachToHud()
        {
            RectTransform hudRect = HUDCanvas.instance != null ? HUDCanvas.instance.rect : null;
            // Without a HUD canvas the panel stays on the menu's own overlay canvas.
            if (hudRect == null) { inHud = false; return; }
            Transform cursor = MenuCursor.instance != null ? MenuCursor.instance.transform : null;
            Transform holder = MenuHolder.instance != null && MenuHolder.instance.transform.IsChildOf(hudRect.root) ? MenuHolder.instance.transform
                : cursor != null && cursor.parent != null && (cursor.parent == hudRect || cursor.parent.IsChildOf(hudRect)) ? cursor.parent : hudRect;
            Canvas own = panel.GetComponent<Canvas>();
            // With no Canvas of its own on the panel, it draws as part of the canvas it is
            // parented to.
            if (own != null) Destroy(own);
            if (panel.transform.parent != holder)
            {
                panel.transform.SetParent(holder, false);
                // Re-centred only when the parent changes, so reopening under the same holder
                // keeps its placement.
                panelRect.anchorMax = panelRect.anchorMin = new Vector2(0.5f, 0.5f);
                panelRect.anchoredPosition = Vector2.zero;
            }
            float hudH = hudRect.rect.height;
            // Matches the HUD's scale: a HUD 2160 units tall gives scale 2; a height of 1 or less,
            // before layout, keeps scale 1.
            panel.transform.localScale = Vector3.one * (hudH > 1f ? (hudH / 1080f) : 1f);
            if (cursor != null && cursor.parent == holder)
                panel.transform.SetSiblingIndex(Mathf.Max(0, cursor.GetSiblingIndex()));
            else
                panel.transform.SetAsLastSibling();
            // Logs once per menu lifetime, and only when DebugLogBones is on.
            if (Plugin.DebugLogBones.Value && !loggedParent)
            {
                loggedParent = true;
                Plugin.Log.LogDebug("[Menu] panel parented to \"" + holder.name + "\" (menu holder " + (MenuHolder.instance != null ? "found" : "missing") + ")");
            }
            inHud = true;
            if (cursor != null && Plugin.DebugLogBones.Value && !loggedCursor)
            {
                loggedCursor = true;
                string comps = "";
                foreach (Component c in cursor.GetComponentsInChildren<Component>(true)) comps += c.GetType().Name + " ";
                Plugin.Log.LogDebug(string.Format("[Menu] cursor \"{0}\" under \"{1}\" (HUD rect {2:F0}x{3:F0}): {4}",
                    cursor.name, cursor.parent != null ? cursor.parent.name : "none", hudRect.rect.width, hudRect.rect.height, comps));
            }
        }

        private void RestoreCursorOrder()
        {
            // Writes the saved sorting orders back once, then drops the array so repeated calls do
            // nothing.
            if (cursorRenderers == null) return;
            for (int i = 0; i < cursorRenderers.Length; i++)
            {
                if (cursorRenderers[i] != null) cursorRenderers[i].sortingOrder = cursorOrders[i];
            }
            cursorRenderers = null;
        }

        // Is the pointer over this rect? On the HUD canvas, map through it (RectTransformUtility
        // would test against the wrong viewport once parented with a scaled root); standalone, plain.
        private bool Under(RectTransform rt, Vector3 mouse)
        {
            if (rt == null) return false;
            if (!inHud) return RectTransformUtility.RectangleContainsScreenPoint(rt, mouse);
            RectTransform hud = HUDCanvas.instance != null ? HUDCanvas.instance.rect : null;
            if (hud == null) return false;
            // The converted position is shifted by the HUD rect's min corner to put it in the
            // HUD's local space before it goes to world space.
            Vector2 uiPos = SemiFunc.UIMousePosToUIPos(mouse) + hud.rect.min;
            Vector3 world = hud.TransformPoint(uiPos);
            Vector3 local = rt.InverseTransformPoint(world);
            return rt.rect.Contains(local);
        }

        private void Show(DanceVariant variant)
        {
            target = variant;
            // If joining the HUD throws, the menu carries on with plain screen-space hit testing.
            try { AttachToHud(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Dance menu could not join the HUD canvas: " + ex.Message);
                inHud = false;
            }
            search = "";
            selected = 0;
            scroll = 0;
            // Clicks and keys on this frame are skipped by Update.
            openedFrame = Time.frameCount;
            lastMouse = Input.mousePosition;
            hoverRow = -1;
            // Resolve the font at open as well as at build: a panel built before any font was
            // loaded comes back with a null font, and gets fixed the moment anything opens it
            if (font == null)
            {
                FindFont();
                if (font != null)
                    foreach (TMP_Text t in panel.GetComponentsInChildren<TMP_Text>(true)) t.font = font;
            }
            panel.SetActive(true);
            Refilter();
            // Refilter runs first so the item's current dance can be found in the list and
            // selected.
            int at = matches.IndexOf(variant.DanceId);
            if (at >= 0) { selected = at; EnsureVisible(); }
            Redraw();
        }

        private void Hide()
        {
            // Clearing target makes IsOpen false and stops Update's input handling.
            target = null;
            RestoreCursorOrder();
            if (panel != null) panel.SetActive(false);
        }

        private void Update()
        {
            // The 'is null' test ignores Unity's destroyed-object check, so only a never-set
            // target returns here; a destroyed item falls through to the next line, which closes
            // the menu.
            if (target is null) return;
            // The item or the panel went (a fuse ran out, the level changed): close.
            if (target == null || panel == null || !panel.activeSelf) { Hide(); return; }
            PlayerAvatar mine = PlayerAvatar.instance;
            // Walking more than 5 units from the item closes the menu.
            if (mine != null && Vector3.Distance(mine.transform.position, target.transform.position) > 5f) { Hide(); return; }

            // While open, the menu owns the mouse and keys
            if (PlayerController.instance != null) PlayerController.instance.InputDisable(0.2f);
            try { SemiFunc.CursorUnlock(0.1f); } catch (Exception) { }
            if (CameraAim.Instance != null) CameraAim.Instance.OverrideAimStop();

            if (Time.frameCount <= openedFrame) return;     // don't consume the click that opened us

            if (Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }

            Vector3 mouse = Input.mousePosition;
            // Hover follows the pointer only after it moves more than one pixel, so a still
            // pointer does not undo arrow-key choices.
            bool mouseMoved = (mouse - lastMouse).sqrMagnitude > 1f;
            lastMouse = mouse;

            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f && matches.Count > RowCount)
            {
                // Each wheel notch moves three rows, clamped to the last full page: with 20
                // matches, scroll stays within 0 to 8.
                scroll = Mathf.Clamp(scroll - (int)Mathf.Sign(wheel) * 3, 0, Mathf.Max(0, matches.Count - RowCount));
                // Forces a hover check because the rows under the pointer changed.
                mouseMoved = true;
            }

            if (mouseMoved)
            {
                hoverRow = -1;
                for (int i = 0; i < RowCount; i++)
                {
                    // Rows past the end of the list are empty and cannot be hovered.
                    if (scroll + i >= matches.Count) break;
                    if (Under(rowRects[i], mouse))
                    {
                        hoverRow = i;
                        break;
                    }
                }
                if (hoverRow >= 0) selected = scroll + hoverRow;
            }

            if (Input.GetMouseButtonDown(0))
            {
                // A click on a row picks it; a click inside the panel but on no row does nothing.
                if (hoverRow >= 0 && scroll + hoverRow < matches.Count) { selected = scroll + hoverRow; Pick(); return; }
                // Clicking outside the panel closes it.
                if (panelRect != null && !Under(panelRect, mouse)) { Hide(); return; }
            }
            if (Input.GetMouseButtonDown(1)) { Hide(); return; }

            bool queryChanged = false;
            string typed = Input.inputString;
            // Backspace deletes, Enter picks at once, and other printable characters are appended
            // up to 24 characters.
            for (int i = 0; i < typed.Length; i++)
            {
                char ch = typed[i];
                if (ch == '\b')
                {
                    if (search.Length > 0) { search = search.Substring(0, search.Length - 1); queryChanged = true; }
                    continue;
                }
                if (ch == '\r' || ch == '\n') { Pick(); return; }
                if (ch >= ' ' && search.Length < 24) { search += ch; queryChanged = true; }
            }
            // A changed query returns the selection to the top of the new list.
            if (queryChanged) { Refilter(); selected = 0; scroll = 0; }

            int move = 0;
            // A fresh press moves once and waits 0.35 seconds before repeating, after which
            // holding repeats every 0.06 seconds.
            if (Input.GetKeyDown(KeyCode.DownArrow)) { move = 1; repeatTimer = 0.35f; }
            else if (Input.GetKeyDown(KeyCode.UpArrow)) { move = -1; repeatTimer = 0.35f; }
            else if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.UpArrow))
            {
                repeatTimer -= Time.unscaledDeltaTime;
                if (repeatTimer <= 0f) { move = Input.GetKey(KeyCode.DownArrow) ? 1 : -1; repeatTimer = 0.06f; }
            }
            // Page keys move a full page and override an arrow move in the same frame.
            if (Input.GetKeyDown(KeyCode.PageDown)) move = RowCount;
            if (Input.GetKeyDown(KeyCode.PageUp)) move = -RowCount;
            if (move != 0 && matches.Count > 0)
            {
                selected = Mathf.Clamp(selected + move, 0, matches.Count - 1);
                EnsureVisible();
            }

            Redraw();
        }

        private void Pick()
        {
            if (target != null && matches.Count > 0 && selected < matches.Count)
                target.Choose(matches[selected]);
            Hide();
        }

        /// <summary>
        /// Matches the raw search text anywhere in the name, ignoring case, unlike IndexOf's
        /// punctuation-free comparison; an empty search keeps every allowed dance.
        /// </summary>
        private void Refilter()
        {
            matches.Clear();
            string q = search.Trim();
            List<int> allowed = DanceLibrary.Allowed();
            for (int i = 0; i < allowed.Count; i++)
            {
                DanceClip c = DanceLibrary.Get(allowed[i]);
                if (c == null) continue;
                if (q.Length == 0 || c.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    matches.Add(allowed[i]);
            }
            matches.Sort((a, b) => string.Compare(DanceLibrary.Get(a).Name, DanceLibrary.Get(b).Name, StringComparison.OrdinalIgnoreCase));
            // Keeps selected inside the new list, or at 0 when the list is empty.
            selected = Mathf.Clamp(selected, 0, Mathf.Max(0, matches.Count - 1));
            EnsureVisible();
        }

        /// <summary>
        /// Scrolls just enough to show the selection: selected 15 with scroll 0 and 12 rows gives
        /// scroll 15 - 12 + 1 = 4.
        /// </summary>
        private void EnsureVisible()
        {
            if (selected < scroll) scroll = selected;
            if (selected >= scroll + RowCount) scroll = selected - RowCount + 1;
            scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, matches.Count - RowCount));
        }

        private void Redraw()
        {
            // The caret shows for 0.55 of each second of unscaled time, so it keeps blinking when
            // the game's time scale changes.
            bool caret = Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f;
            query.text = "> " + search + (caret ? "_" : " ");
            if (target != null)
            {
                DanceClip cur = DanceLibrary.Get(target.DanceId);
                subtitle.text = (cur != null ? target.Suffix.ToUpperInvariant() + "  •  NOW: " + cur.Name.ToUpperInvariant() : target.Suffix.ToUpperInvariant());
            }
            for (int i = 0; i < RowCount; i++)
            {
                int idx = scroll + i;
                if (idx >= matches.Count)
                {
                    // The first row says nothing matched; the remaining empty rows stay blank.
                    rows[i].text = (i == 0 && matches.Count == 0) ? "NO DANCE MATCHES" : "";
                    rows[i].color = Faint;
                    rowBacks[i].color = Color.clear;
                    continue;
                }
                DanceClip c = DanceLibrary.Get(matches[idx]);
                bool hi = idx == selected;
                bool cur = target != null && matches[idx] == target.DanceId;
                rows[i].text = (hi ? "> " : "  ") + c.Name + (cur ? "   (current)" : "");
                rows[i].color = hi ? Accent : (cur ? Color.white : Dim);
                rowBacks[i].color = hi ? new Color(Border.r, Border.g, Border.b, 0.35f) : Color.clear;
            }
            // Shown 1-based, such as "3 / 17".
            count.text = matches.Count > 0 ? (selected + 1) + " / " + matches.Count : "0";
            // Only lists that scroll show the arrows
            footer.text = matches.Count > RowCount
                ? (scroll > 0 ? "^ " : "  ") + FooterText + (scroll + RowCount < matches.Count ? " v" : "  ")
                : FooterText;
        }
    }
}
