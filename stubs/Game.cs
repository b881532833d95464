// Stand-in for the game's character classes (global namespace): Character, Player (with a plain skeleton), PlayerController, SEMan, StatusEffect, Tameable, MonsterAI and the rest they need.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's characters with plain Unity components. Every Character adds itself to a
/// shared static list on Awake and removes itself on OnDestroy. Player keeps its own list, numbers
/// ids upward from 1000 and builds an SEMan over its ZNetView. Player.Spawn and Tameable.Spawn
/// assemble a GameObject one component at a time. The local player becomes the static m_localPlayer
/// and gets a PlayerController, which feeds keys into SetControls each frame and, while it steers,
/// into the ship. A tamed creature hands its owner to MonsterAI, which writes the owner's name to
/// the ZDO. Health, stamina, emotes, attachment and status effects are plain local fields and
/// lists. SEMan matches status effects by the stable string hash defined at the top, applied to
/// each effect's asset name.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s)
    {
        // The scheme of the plug-in's own DebuffStatus.Hash, which looks status effects up by the
        // hash it computes itself: the two must agree.
        int b0 = 5381, b1 = b0;
        for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
        {
            b0 = ((b0 << 5) + b0) ^ s[i];
            if (i == s.Length - 1 || s[i + 1] == '\0') break;
            b1 = ((b1 << 5) + b1) ^ s[i + 1];
        }
        return b0 + (b1 * 1566083941);
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() { return s_characters; }

    public string m_name = "";
    public int m_level = 1;
    public float m_health = 100f;
    public float m_swimDepth = 1.4f;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_lookPitch;
    public Animator m_animator;
    public ZNetView m_nview;
    public Rigidbody m_body;
    protected Vector3 m_moveDir;
    protected float m_hp = -1f;
    protected bool m_tamed;
    protected Transform m_attachPoint;
    private Ship m_rideShip; private Vector3 m_rideLocal, m_ridePos; private Quaternion m_rideRot;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>();
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>(true);
        if (string.IsNullOrEmpty(m_name)) m_name = gameObject.name.Replace("(Clone)", "").Trim();
    }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    // Keeps the character on its deck spot while the ship moves under it; an outside move (the start's `move`) takes a new spot.
    protected virtual void FixedUpdate()
    {
        if (m_attachPoint != null) { transform.position = m_attachPoint.position; transform.rotation = m_attachPoint.rotation; }
        else if (m_rideShip != null && transform.position == m_ridePos)
        {
            transform.position = m_rideShip.transform.TransformPoint(m_rideLocal);
            transform.rotation = m_rideShip.transform.rotation * m_rideRot;
        }
        m_rideShip = m_attachPoint == null ? GetStandingOnShip() : null;
        if (m_rideShip != null)
        {
            m_rideLocal = m_rideShip.transform.InverseTransformPoint(transform.position);
            m_rideRot = Quaternion.Inverse(m_rideShip.transform.rotation) * transform.rotation;
            m_ridePos = transform.position;
        }
    }
    protected virtual void LateUpdate()
    {
        if (m_attachPoint != null) { transform.position = m_attachPoint.position; transform.rotation = m_attachPoint.rotation; }
    }

    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public virtual string GetHoverName() { return m_name; }
    public int GetLevel() { return m_level; }
    public float GetMaxHealth() { return m_health; }
    public float GetHealth() { return m_hp < 0f ? m_health : m_hp; }
    public void SetHealth(float hp) { m_hp = Mathf.Max(0f, hp); }
    public bool IsDead() { return GetHealth() <= 0f; }
    public BaseAI GetBaseAI() { return GetComponent<BaseAI>(); }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public Vector3 GetHeadPoint() { return transform.position + transform.up * 1.7f; }
    public Vector3 GetTopPoint() { return transform.position + transform.up * 2f; }
    public virtual bool IsAttached() { return m_attachPoint != null; }
    public void AttachStart(Transform attachPoint) { m_attachPoint = attachPoint; }
    public virtual void AttachStop() { m_attachPoint = null; }
    public bool IsSwimming() { return !IsAttached() && GetStandingOnShip() == null && transform.position.y < Floating.GetLiquidLevel(transform.position) - m_swimDepth; }
    public bool IsOnGround() { return !IsAttached() && !IsSwimming() && (GetStandingOnShip() != null || transform.position.y <= ZoneSystem.SolidHeight(transform.position) + 0.05f); }

    // The ship whose hull box holds this character's feet (inside it, or up to 1 m above its top).
    public Ship GetStandingOnShip()
    {
        Vector3 w = transform.position;
        foreach (Ship s in Ship.s_currentShips)
        {
            if (s == null) continue;
            foreach (BoxCollider b in s.GetComponentsInChildren<BoxCollider>())
            {
                if (b == null) continue;
                Vector3 l = b.transform.InverseTransformPoint(w) - b.center, h = b.size * 0.5f;
                if (Mathf.Abs(l.x) <= h.x && Mathf.Abs(l.z) <= h.z && l.y >= -h.y && l.y <= h.y + 1f) return s;
            }
        }
        return null;
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextId = 1000, s_nextPeer = 2;
    public static List<Player> GetAllPlayers() { return s_players; }

    public long m_playerID;
    public float m_stamina = 100f, m_maxStamina = 100f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f;
    public object m_doodadController;
    public SEMan m_seman;
    public Ship m_shipControl;
    public string m_emote = "";
    public bool m_emoteOneshot;
    public bool m_attack, m_block, m_jump, m_crouch, m_run, m_autoRun;
    private float m_staminaUsedAt = -99f;
    private Transform m_helm;

    // Builds a player the way the game's spawn does: ZNetView, then Player (and PlayerController for the local one).
    // Local: owned by ZNet.GetUID() and made m_localPlayer; others: owned by the next peer id (2, 3, ...).
    public static Player Spawn(string name, Vector3 pos, bool local)
    {
        GameObject go = new GameObject(local ? "Player(Clone)" : name);
        go.transform.position = pos;
        ZNetView nv = go.AddComponent<ZNetView>();
        nv.GetZDO().SetOwner(local ? ZNet.GetUID() : s_nextPeer++);
        BuildBody(go.transform);
        Player p = go.AddComponent<Player>();
        p.m_name = name;
        if (local) { m_localPlayer = p; go.AddComponent<PlayerController>(); }
        return p;
    }

    // The player model: a plain humanoid skeleton under an Animator (metres, facing +z), bones named as HumanBodyBones.
    private static void BuildBody(Transform root)
    {
        Transform Bone(string n, Transform parent, float x, float y, float z)
        {
            Transform t = new GameObject(n).transform;
            t.SetParent(parent); t.localPosition = new Vector3(x, y, z); t.localRotation = Quaternion.identity;
            return t;
        }
        Transform model = Bone("Visual", root, 0f, 0f, 0f);
        model.gameObject.AddComponent<Animator>();
        Transform hips = Bone("Hips", model, 0f, 1f, 0f), chest = Bone("Chest", Bone("Spine", hips, 0f, 0.12f, 0f), 0f, 0.15f, 0f);
        Bone("Head", Bone("Neck", chest, 0f, 0.25f, 0f), 0f, 0.1f, 0f);
        foreach (float x in new[] { -1f, 1f })
        {
            string side = x < 0f ? "Left" : "Right";
            Transform hand = Bone(side + "Hand", Bone(side + "LowerArm", Bone(side + "UpperArm", chest, 0.2f * x, 0.2f, 0f), 0.28f * x, 0f, 0f), 0.26f * x, 0f, 0f);
            Bone(side + "MiddleProximal", hand, 0.08f * x, 0f, 0f);
            Bone(side + "Foot", Bone(side + "LowerLeg", Bone(side + "UpperLeg", hips, 0.1f * x, -0.05f, 0f), 0f, -0.45f, 0f), 0f, -0.45f, 0f);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_playerID = s_nextId++;
        m_seman = new SEMan(this, m_nview);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (Time.time - m_staminaUsedAt > m_staminaRegenDelay) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        // Walking ends an emote such as sitting.
        if (this == m_localPlayer && TakeInput() && m_moveDir.sqrMagnitude > 0.01f && InEmote() && !IsAttached()) StopEmote();
    }

    public override bool IsPlayer() { return true; }
    public override string GetHoverName() { return m_name; }
    public string GetPlayerName() { return m_name; }
    public long GetPlayerID() { return m_playerID; }
    public SEMan GetSEMan() { return m_seman; }
    public bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }
    public void UseStamina(float v) { if (v <= 0f) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaUsedAt = Time.time; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showIcon = true) { MessageHud.Show(type, msg); }

    public void StartEmote(string emote, bool oneshot = true) { m_emote = emote ?? ""; m_emoteOneshot = oneshot; }
    public void StopEmote() { m_emote = ""; }
    public bool InEmote() { return m_emote.Length > 0; }
    public bool IsSitting() { return m_emote == "sit"; }

    // Takes the helm: attaches at the player's current deck spot and routes the controls to the ship.
    public void StartShipControl(Ship ship)
    {
        if (ship == null) return;
        StopShipControl();
        if (m_helm == null || m_helm.parent != ship.transform)
        {
            m_helm = new GameObject("helm").transform;
            m_helm.SetParent(ship.transform);
        }
        m_helm.position = transform.position; m_helm.rotation = ship.transform.rotation;
        m_shipControl = ship;
        StopEmote();
        AttachStart(m_helm);
    }
    public void StopShipControl() { if (m_shipControl != null) { m_shipControl = null; AttachStop(); } }
    public override void AttachStop() { base.AttachStop(); m_shipControl = null; }
    public Ship GetControlledShip() { return IsAttached() ? m_shipControl : null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool block, bool jump, bool crouch, bool run, bool autoRun)
    {
        m_moveDir = movedir; m_attack = attack; m_block = block; m_jump = jump; m_crouch = crouch; m_run = run; m_autoRun = autoRun;
        if (m_shipControl != null && IsAttached()) m_shipControl.ApplyControls(movedir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return GameInput.Free(); }
}

internal static class GameInput
{
    public static bool Free()
    {
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        return !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen();
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;
    private void Awake() { m_character = GetComponent<Player>(); }

    // Reads WASD (and Space, Shift) into the player's controls each frame.
    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput()) { m_character.SetControls(Vector3.zero, false, false, false, false, false, false); return; }
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1f;
        if (Input.GetKey(KeyCode.S)) move.z -= 1f;
        if (Input.GetKey(KeyCode.D)) move.x += 1f;
        if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        if (move.sqrMagnitude > 1f) move = move.normalized;
        m_character.SetControls(move, Input.GetMouseButton(0), Input.GetMouseButton(1), Input.GetKeyDown(KeyCode.Space), Input.GetKey(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return GameInput.Free(); }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public int NameHash() { return name.GetStableHashCode(); }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public void ResetTime() { m_time = 0f; }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual string GetIconText() { return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()) + "s" : ""; }
    public virtual void Stop() { }
}

public class SEMan
{
    // Added and removed effects ("+name" / "-name"), oldest first, for the start's `show`.
    public static readonly List<string> Log = new List<string>();
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        statusEffect.Setup(m_character);
        m_statusEffects.Add(statusEffect);
        Log.Add("+" + statusEffect.name);
        return statusEffect;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
            if (m_statusEffects[i].NameHash() == nameHash) { Drop(i); return true; }
        return false;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) { return se != null && RemoveStatusEffect(se.NameHash(), quiet); }
    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }
    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    // Counts each effect's time up and drops those whose ttl ran out.
    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            if (se == null) { m_statusEffects.RemoveAt(i); continue; }
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) Drop(i);
        }
    }
    private void Drop(int i) { StatusEffect se = m_statusEffects[i]; m_statusEffects.RemoveAt(i); se.Stop(); Log.Add("-" + se.name); }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected virtual void Awake() { m_character = GetComponent<Character>(); }
    public void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;
    public GameObject GetFollowTarget() { return m_follow; }
    // As the game does, the followed player's name is saved on the creature's ZDO.
    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        ZNetView nv = GetComponent<ZNetView>();
        Player p = go != null ? go.GetComponent<Player>() : null;
        if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_follow, p != null ? p.GetPlayerName() : "");
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable = true;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    private Character m_character;
    private void Awake() { m_character = GetComponent<Character>(); if (m_character != null) m_character.SetTamed(true); }
    public bool IsTamed() { return m_character != null && m_character.IsTamed(); }

    // A tamed creature (ZNetView owned here, Character, MonsterAI, Tameable) following `owner` if given.
    public static Character Spawn(string name, Vector3 pos, Player owner)
    {
        GameObject go = new GameObject(name + "(Clone)");
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        Character c = go.AddComponent<Character>();
        c.m_name = name;
        MonsterAI ai = go.AddComponent<MonsterAI>();
        go.AddComponent<Tameable>();
        if (owner != null) ai.SetFollowTarget(owner.gameObject);
        return c;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public class SharedData { public string m_name = ""; }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}
