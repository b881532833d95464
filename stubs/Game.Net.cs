// Stand-in for the game's network, world, ship and HUD classes (global namespace): ZDO, ZNetView, ZNet, ZoneSystem, Ship, Hud, Menu and the rest.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;
    public uint m_dataRevision;

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZNet.GetUID(); }

    private void Put(int key, object v) { m_values[key] = v; m_dataRevision++; }
    public void Set(int key, float v) { Put(key, v); }
    public void Set(int key, int v, bool okForNotOwner = false) { Put(key, v); }
    public void Set(int key, long v) { Put(key, v); }
    public void Set(int key, bool v) { Put(key, v); }
    public void Set(int key, string v) { Put(key, v ?? ""); }
    public void Set(int key, Vector3 v) { Put(key, v); }
    public void Set(int key, Quaternion v) { Put(key, v); }
    public void Set(string key, float v) { Set(key.GetStableHashCode(), v); }
    public void Set(string key, int v, bool okForNotOwner = false) { Set(key.GetStableHashCode(), v); }
    public void Set(string key, long v) { Set(key.GetStableHashCode(), v); }
    public void Set(string key, bool v) { Set(key.GetStableHashCode(), v); }
    public void Set(string key, string v) { Set(key.GetStableHashCode(), v); }
    public void Set(string key, Vector3 v) { Set(key.GetStableHashCode(), v); }
    public void Set(string key, Quaternion v) { Set(key.GetStableHashCode(), v); }

    // Stores text as the type it reads as: true/false, a whole number (int or long), a number, else a string.
    public void SetText(int key, string text)
    {
        long l; double d; bool b;
        if (bool.TryParse(text, out b)) Set(key, b);
        else if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) { if (l >= int.MinValue && l <= int.MaxValue) Set(key, (int)l); else Set(key, l); }
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) Set(key, (float)d);
        else Set(key, text);
    }
    public IEnumerable<KeyValuePair<int, object>> GetAll() { return m_values; }

    // Numbers and bools read across their types (bools as 0/1, as the game stores them); other types read only as stored.
    private bool Num(int key, out double d)
    {
        object o; d = 0;
        if (!m_values.TryGetValue(key, out o)) return false;
        if (o is float) d = (float)o; else if (o is int) d = (int)o; else if (o is long) d = (long)o; else if (o is bool) d = (bool)o ? 1 : 0; else return false;
        return true;
    }
    public float GetFloat(int key, float defaultValue = 0f) { double d; return Num(key, out d) ? (float)d : defaultValue; }
    public int GetInt(int key, int defaultValue = 0) { object o; if (m_values.TryGetValue(key, out o) && o is int) return (int)o; double d; return Num(key, out d) ? (int)d : defaultValue; }
    public long GetLong(int key, long defaultValue = 0L) { object o; if (m_values.TryGetValue(key, out o) && o is long) return (long)o; double d; return Num(key, out d) ? (long)d : defaultValue; }
    public bool GetBool(int key, bool defaultValue = false) { double d; return Num(key, out d) ? d != 0 : defaultValue; }
    public string GetString(int key, string defaultValue = "") { object o; return m_values.TryGetValue(key, out o) && o is string ? (string)o : defaultValue; }
    public Vector3 GetVec3(int key, Vector3 defaultValue) { object o; return m_values.TryGetValue(key, out o) && o is Vector3 ? (Vector3)o : defaultValue; }
    public Quaternion GetQuaternion(int key, Quaternion defaultValue) { object o; return m_values.TryGetValue(key, out o) && o is Quaternion ? (Quaternion)o : defaultValue; }
    public float GetFloat(string key, float defaultValue = 0f) { return GetFloat(key.GetStableHashCode(), defaultValue); }
    public int GetInt(string key, int defaultValue = 0) { return GetInt(key.GetStableHashCode(), defaultValue); }
    public long GetLong(string key, long defaultValue = 0L) { return GetLong(key.GetStableHashCode(), defaultValue); }
    public bool GetBool(string key, bool defaultValue = false) { return GetBool(key.GetStableHashCode(), defaultValue); }
    public string GetString(string key, string defaultValue = "") { return GetString(key.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string key, Vector3 defaultValue) { return GetVec3(key.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string key, Quaternion defaultValue) { return GetQuaternion(key.GetStableHashCode(), defaultValue); }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    /// <summary>
    /// Each view makes its own empty ZDO owned by the local UID, unlike the game, where the ZDO
    /// comes from the shared ZDO manager and may be owned by another peer.
    /// </summary>
    private void Awake() { m_zdo = new ZDO(); m_zdo.SetOwner(ZNet.GetUID()); }
    private void OnDestroy() { m_zdo = null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID()); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid = 1;
    public static long GetUID() { return s_uid; }
    // Server clock minus local clock, seconds.
    public double m_timeOffset;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public double GetTimeSeconds() { return Time.timeAsDouble + m_timeOffset; }

    // Makes the game's managers (ZNet, ZoneSystem, Hud, Menu, Chat, MessageHud, Minimap, EnemyHud, InventoryGui) and a
    // "Main Camera" with Camera and GameCamera. ObjectDB is left out: with none, every item counts as existing.
    public static GameObject Boot()
    {
        GameObject go = new GameObject("_GameMain");
        go.AddComponent<ZNet>(); go.AddComponent<ZoneSystem>(); go.AddComponent<Hud>(); go.AddComponent<Menu>(); go.AddComponent<Chat>();
        go.AddComponent<MessageHud>(); go.AddComponent<Minimap>(); go.AddComponent<EnemyHud>(); go.AddComponent<InventoryGui>();
        GameObject cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>(); cam.AddComponent<GameCamera>();
        return go;
    }
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_groundHeight;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The point is ignored: there is one flat ground height everywhere, unlike the game, which
    /// gives the terrain height under p.
    /// </summary>
    public float GetSolidHeight(Vector3 p) { return m_groundHeight; }
    public static float SolidHeight(Vector3 p) { return instance != null ? instance.GetSolidHeight(p) : 0f; }
}

public class Floating : MonoBehaviour
{
    public float m_damping = 0.05f;
    // Buoyancy keeps the hull upright: a pull back to level (a roll of about 4 s).
    private void FixedUpdate()
    {
        Rigidbody b = GetComponent<Rigidbody>();
        // Only this righting torque is applied, with no lift or wave push, unlike the game, where
        // buoyancy forces hold the hull at the water line.
        if (b != null) b.AddTorque(Vector3.Cross(transform.up, Vector3.up) * 2.5f, ForceMode.Acceleration);
    }
    /// <summary>
    /// Position and waveFactor are ignored here, so the level is flat with no waves, unlike the
    /// game, where it rises and falls with the waves at p.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f) { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    private static readonly Speed[] s_order = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };
    public static List<Ship> s_currentShips = new List<Ship>();
    public Rigidbody m_body;
    public BoxCollider m_floatCollider;
    public Speed m_speed = Speed.Stop;
    private bool m_fwdHeld, m_backHeld;

    // A ship as the game builds one: ZNetView, Rigidbody, a hull BoxCollider of hullSize and a "FloatCollider" child of the same size, Ship, Floating.
    public static Ship Spawn(string name, Vector3 pos, Vector3 hullSize)
    {
        GameObject go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        // The water's damping: 0.12 per second on the way (the game's, as the plug-in's NativeDragPerSecond gives it), 0.5 on turning.
        Rigidbody rb = go.AddComponent<Rigidbody>(); rb.drag = 0.12f; rb.angularDrag = 0.5f;
        go.AddComponent<BoxCollider>().size = hullSize;
        GameObject fc = new GameObject("FloatCollider");
        fc.transform.SetParent(go.transform);
        fc.transform.localPosition = Vector3.zero; fc.transform.localRotation = Quaternion.identity;
        BoxCollider f = fc.AddComponent<BoxCollider>(); f.size = hullSize;
        Ship s = go.AddComponent<Ship>();
        s.m_floatCollider = f;
        go.AddComponent<Floating>();
        return s;
    }

    private void Awake() { m_body = GetComponent<Rigidbody>(); s_currentShips.Add(this); }
    private void Start()
    {
        if (m_floatCollider != null) return;
        foreach (BoxCollider b in GetComponentsInChildren<BoxCollider>()) if (b.gameObject != gameObject || m_floatCollider == null) m_floatCollider = b;
    }
    private void OnDestroy() { s_currentShips.Remove(this); }

    // The helm: a fresh forward push raises the speed setting one step, a fresh back push lowers it.
    public void ApplyControls(Vector3 dir)
    {
        // Only the setting changes: nothing in this file turns m_speed into force on m_body,
        // unlike the game's ship, which drives itself from it by sail and rudder.
        bool fwd = dir.z > 0.5f, back = dir.z < -0.5f;
        int i = Array.IndexOf(s_order, m_speed);
        if (fwd && !m_fwdHeld && i < s_order.Length - 1) m_speed = s_order[i + 1];
        if (back && !m_backHeld && i > 0) m_speed = s_order[i - 1];
        m_fwdHeld = fwd; m_backHeld = back;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    /// <summary>
    /// Nothing in this file sets this, so IsUserHidden stays false, unlike the game, where the
    /// player can hide the HUD with a key.
    /// </summary>
    private bool m_userHidden;
    public RectTransform m_statusEffectListRoot;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsUserHidden() { return instance != null && instance.m_userHidden; }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private static bool s_visible;
    private void Awake() { instance = this; }
    // A menu that is gone is not showing.
    private void OnDestroy() { if (instance == this) { instance = null; s_visible = false; } }
    public static bool IsVisible() { return s_visible; }
    // Escape opens the menu, or closes it when open.
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) { if (s_visible) Hide(); else Show(); } }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() { s_visible = true; }
    public void Hide() { s_visible = false; }
    // For the start's `menu on|off`: opens through Show (so its patches run), making a Menu if there is none.
    public static void SetVisible(bool on)
    {
        Menu m = instance != null ? instance : new GameObject("Menu").AddComponent<Menu>();
        if (on) m.Show(); else m.Hide();
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() { return m_focus; }
}

public class Console : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() { return s_visible; }
}

public class InventoryGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() { return s_visible; }
}

public class StoreGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() { return s_visible; }
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() { return s_visible; }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    // The small map: a 240 px square in the HUD's screen-space overlay canvas, 10 px in from the top-right corner.
    private void Awake()
    {
        instance = this;
        Transform hud = new GameObject("GUI", typeof(Canvas)).transform; hud.SetParent(transform, false);
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        RectTransform rt = (RectTransform)m_smallRoot.transform; rt.SetParent(hud, false);
        rt.sizeDelta = new Vector2(240f, 240f); rt.pivot = new Vector2(1f, 1f); rt.position = new Vector3(Screen.width - 10f, Screen.height - 10f, 0f);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() { return instance != null && instance.m_mode == MapMode.Large; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static void Show(MessageType type, string text)
    {
        System.Console.WriteLine("[message] " + text);
        Stubs.Record.Messages.Add(text);
    }
}

// Follows the local player from behind at m_distance, looking along its look yaw and pitch, with m_fov.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_minDistance = 1f, m_maxDistance = 8f;
    private Camera m_camera;
    private void Awake() { instance = this; m_camera = GetComponent<Camera>(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Quaternion rot = p.m_lookYaw * Quaternion.Euler(p.m_lookPitch, 0f, 0f);
        transform.rotation = rot;
        transform.position = p.GetHeadPoint() - rot * Vector3.forward * Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        if (m_camera != null) m_camera.fieldOfView = m_fov;
    }
}

// Name tags over other players within m_maxShowDistance: each tag's m_gui sits at the screen point above the head and is drawn as a label.
[DefaultExecutionOrder(100)]
public class EnemyHud : MonoBehaviour
{
    public class HudData { public Character m_character; public GameObject m_gui; public string m_name; }
    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate()
    {
        Camera cam = Camera.main;
        Player me = Player.m_localPlayer;
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> e in m_huds) if (e.Key == null || me == null || !Near(e.Key, me)) gone.Add(e.Key);
        foreach (Character c in gone) { if (m_huds[c].m_gui != null) Destroy(m_huds[c].m_gui); m_huds.Remove(c); }
        if (cam == null || me == null) return;
        // Only players get a tag here, unlike the game's EnemyHud, which also shows bars over
        // nearby creatures.
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null || p == me || !Near(p, me)) continue;
            HudData d;
            if (!m_huds.TryGetValue(p, out d)) { d = new HudData { m_character = p, m_gui = new GameObject("EnemyHud " + p.GetHoverName()) }; m_huds[p] = d; }
            d.m_name = p.GetHoverName();
            Vector3 s = cam.WorldToScreenPoint(p.GetHeadPoint() + Vector3.up * 0.3f);
            d.m_gui.transform.position = s;
            d.m_gui.SetActive(s.z > 0f);
        }
    }
    private bool Near(Character c, Player me) { return (c.transform.position - me.transform.position).sqrMagnitude <= m_maxShowDistance * m_maxShowDistance; }
    private void OnGUI()
    {
        if (Event.current == null || Event.current.type != EventType.Repaint) return;
        foreach (HudData d in m_huds.Values)
        {
            if (d.m_gui == null || !d.m_gui.activeInHierarchy) continue;
            Vector3 s = d.m_gui.transform.position;
            GUI.Label(new Rect(s.x - 100f, Screen.height - s.y - 10f, 200f, 20f), d.m_name);
        }
    }
}
