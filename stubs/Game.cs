// STAND-IN for the survival game the plug-in hooks (global namespace, as the plug-in names it).
// The game cannot be had here, so this file holds a plain game written from the members the
// plug-in calls: characters that move and take damage, a creature AI that senses, targets,
// approaches and attacks, single-process networking (ZNet, ZRoutedRpc, ZNetView), items,
// weather and biomes. Methods that the plug-in patches keep the names Harmony binds to, are
// public and are never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 7f;
    public float m_eyeHeight = 1.6f;
    public bool m_running;
    public Vector3 m_moveDir;
    private Vector3 m_velocity;
    private readonly List<HitData> m_hitsToReactTo = new List<HitData>();

    public bool IsDead() => m_health <= 0f;
    public virtual bool IsPlayer() => false;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * m_eyeHeight;
    public Vector3 GetVelocity() => m_velocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    /// <summary>Applies the hit at once; the hit reaction, OnDamaged, follows on the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
        m_hitsToReactTo.Add(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit) { }

    /// <summary>Reacts to the last frame's hits, then moves by the move direction at walk or run
    /// speed and keeps that velocity.</summary>
    private void Update()
    {
        foreach (var hit in m_hitsToReactTo) OnDamaged(hit);
        m_hitsToReactTo.Clear();
        m_velocity = IsDead() ? Vector3.zero : m_moveDir * (m_running ? m_runSpeed : m_walkSpeed);
        transform.position += m_velocity * Time.deltaTime;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    /// <summary>Attacks that went ahead.</summary>
    public int m_attackCount;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (target == null || target.IsDead()) return false;
        m_attackCount++;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public bool m_crouching;

    public bool IsCrouching() => m_crouching;
    public override bool IsPlayer() => true;

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    internal static Player FindNearest(Vector3 point)
    {
        Player nearest = null;
        foreach (var p in s_players)
            if (!p.IsDead() && (nearest == null || Vector3.Distance(point, p.transform.position) < Vector3.Distance(point, nearest.transform.position)))
                nearest = p;
        return nearest;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public bool m_alerted;
    public bool m_sleeping;
    protected Character m_targetCreature;

    /// <summary>Vanilla sensing: the target is within view range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target) =>
        target != null && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAlerted() => m_alerted;

    public bool IsSleeping() => m_sleeping;
    public Character GetTargetCreature() => m_targetCreature;

    /// <summary>Targets the creature whose network object has this id; None clears the target.</summary>
    public void SetTargetInfo(ZDOID targetID)
    {
        var view = ZNetView.Find(targetID);
        m_targetCreature = view != null ? view.GetComponent<Character>() : null;
    }

    public virtual void UpdateAI(float dt) { }

    private void Update() => UpdateAI(Time.deltaTime);
}

public class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;

    /// <summary>Judges the nearest player through UpdateTarget, then, while alerted, moves toward the
    /// target this step began with and attacks it in reach; a target found now is acted on next step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateAI(float dt)
    {
        Character target = GetTargetCreature();
        Player humanoid = Player.FindNearest(transform.position);
        if (humanoid != null)
        {
            bool canHearTarget = false, canSeeTarget = CanSenseTarget(humanoid);
            UpdateTarget(humanoid, dt, ref canHearTarget, ref canSeeTarget);
        }

        var self = GetComponent<Humanoid>();
        if (self == null || target == null || target.IsDead() || !IsAlerted()) return;
        Vector3 toTarget = target.transform.position - transform.position;
        if (toTarget.magnitude > m_attackRange)
        {
            self.SetMoveDir(toTarget.normalized);
            return;
        }
        self.SetMoveDir(Vector3.zero);
        self.StartAttack(target, false);
    }

    /// <summary>Targets the humanoid when it was heard or seen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, ref bool canHearTarget, ref bool canSeeTarget)
    {
        if (!canHearTarget && !canSeeTarget) return;
        m_targetCreature = humanoid;
        m_alerted = true;
    }
}

// ---------------- Networking, in one process ----------------

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    /// <summary>This process's peer id.</summary>
    public long m_peerID = 1;

    public bool IsServer() => m_isServer;

    private void Awake() => instance = this;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    private readonly long m_id;
    private readonly long m_serverPeerID;
    private readonly Dictionary<string, Action<long, object[]>> m_handlers = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long id, long serverPeerID)
    {
        m_id = id;
        m_serverPeerID = serverPeerID;
        instance = this;
    }

    public long GetServerPeerID() => m_serverPeerID;

    public void Register<T>(string name, Action<long, T> handler) =>
        m_handlers[name] = (sender, args) => handler(sender, (T)args[0]);

    /// <summary>Calls this process's handler when the target is Everybody or this peer; there are no
    /// other peers here to send to.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == m_id)
            HandleRoutedRPC(m_id, methodName, parameters);
    }

    /// <summary>The host hands in an RPC that arrived from a peer.</summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_handlers.TryGetValue(methodName, out var handler)) handler(sender, parameters);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    public ZDOID m_uid;
    /// <summary>The peer that owns this object.</summary>
    public long m_owner;
}

/// <summary>A networked object: with a session (ZNet) it gets a ZDO owned by this peer.</summary>
public class ZNetView : MonoBehaviour
{
    private static readonly Dictionary<ZDOID, ZNetView> s_views = new Dictionary<ZDOID, ZNetView>();
    private static uint s_nextID;
    private ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && ZNet.instance != null && m_zdo.m_owner == ZNet.instance.m_peerID;

    internal static ZNetView Find(ZDOID id) => s_views.TryGetValue(id, out var view) ? view : null;

    private void Awake()
    {
        if (ZNet.instance == null) return;
        long peer = ZNet.instance.m_peerID;
        m_zdo = new ZDO { m_uid = new ZDOID(peer, ++s_nextID), m_owner = peer };
        s_views[m_zdo.m_uid] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null) s_views.Remove(m_zdo.m_uid);
    }
}

// ---------------- Combat, items, world ----------------

public class HitData
{
    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public bool m_equipped;

        public class SharedData
        {
            public string m_name;
            public float m_armor;
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetEquippedItems() => m_items.FindAll(item => item.m_equipped);
}

public class EnvSetup
{
    public string m_name;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public EnvSetup m_currentEnvironment = new EnvSetup { m_name = "Clear" };

    public EnvSetup GetCurrentEnvironment() => m_currentEnvironment;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
}

/// <summary>A square of ground of one biome, centred at its transform.</summary>
public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, DeepNorth }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h =>
        Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

    public Biome GetBiome(Vector3 point, float blend, bool exact) => m_biome;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);
}
