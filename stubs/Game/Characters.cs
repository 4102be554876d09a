// Stand-in for the game's creatures, players, hits, status effects, AI and drops that the plug-in calls.
// Each method the plug-in patches keeps its name and parameter names and does the one plain thing its name
// says, so a run shows what a patch changed.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_fire, m_spirit, m_poison;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker() => ZNetScene.instance?.FindInstance(m_attacker)?.GetComponent<Character>();
}

public class StatusEffect : ScriptableObject
{
    public Character m_character;
}

public class SE_Burning : StatusEffect
{
    public float m_fireDamageLeft, m_spiritDamageLeft;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_fireDamageLeft += damage;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_spiritDamageLeft += damage;
        return true;
    }
}

public class SE_Poison : StatusEffect
{
    private float m_damageLeft;

    /// <summary>Poison does not stack: a stronger dose replaces what is left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage > m_damageLeft) m_damageLeft = damage;
    }
}

public class Character : MonoBehaviour
{
    public string m_name = string.Empty;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public int m_level = 1;
    public string m_defeatSetGlobalKey = string.Empty;
    public List<StatusEffect> m_statusEffects;
    protected ZNetView m_nview;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_statusEffects = new List<StatusEffect>();
    }

    /// <summary>The owner notices a character without health and lets it die.</summary>
    private void Update()
    {
        if (m_dead || m_health > 0f || m_nview == null || !m_nview.IsOwner()) return;
        m_dead = true;
        OnDeath();
    }

    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public float GetHealth() => m_health;
    public int GetLevel() => m_level;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>A hit lands: the owner of this character applies it.</summary>
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_health <= 0f) return;
        if (hit.m_damage.m_fire > 0f) GetOrAddEffect<SE_Burning>().AddFireDamage(hit.m_damage.m_fire);
        if (hit.m_damage.m_spirit > 0f) GetOrAddEffect<SE_Burning>().AddSpiritDamage(hit.m_damage.m_spirit);
        if (hit.m_damage.m_poison > 0f) GetOrAddEffect<SE_Poison>().AddDamage(hit.m_damage.m_poison);
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (hit.m_damage.m_damage <= 0f) return;
        m_health -= hit.m_damage.m_damage;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance?.SetGlobalKey(m_defeatSetGlobalKey);
        CharacterDrop drops = GetComponent<CharacterDrop>();
        if (drops != null) CharacterDrop.DropItems(drops.GenerateDropList(), transform.position);
        if (m_nview != null) m_nview.Destroy();
        else Object.Destroy(gameObject);
    }

    private T GetOrAddEffect<T>() where T : StatusEffect, new()
    {
        T effect = m_statusEffects.OfType<T>().FirstOrDefault();
        if (effect == null) m_statusEffects.Add(effect = new T { m_character = this, name = typeof(T).Name });
        return effect;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsTeleportable() => m_inventory.IsTeleportable();

    /// <summary>Takes a dropped item into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) view.Destroy();
        else Object.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public string m_playerName = string.Empty;
    public GameObject m_hovering;
    public readonly List<string> m_uniques = new List<string>();
    /// <summary>What the message HUD has shown this player.</summary>
    public readonly List<string> m_shownMessages = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => new List<Player>(s_players);
    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public List<string> GetUniqueKeys() => m_uniques;
    public GameObject GetHoverObject() => m_hovering;
    public void Message(MessageHud.MessageType type, string msg) => m_shownMessages.Add(msg);

    /// <summary>The character has entered the world: its identity goes into its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        ZDO zdo = m_nview?.GetZDO();
        zdo?.Set(ZDOVars.s_playerID, m_playerID);
        zdo?.Set(ZDOVars.s_playerName, m_playerName);
    }
}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    protected Character m_character;

    protected virtual void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);
    public static List<BaseAI> GetAllInstances() => new List<BaseAI>(s_instances);
}

public class MonsterAI : BaseAI
{
    private bool m_eventCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => m_character = GetComponent<Character>();

    public bool IsEventCreature() => m_eventCreature;
    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>
    /// This stub ignores m_onePerPlayer, m_levelMultiplier and m_dontScale. The amount is only a
    /// random count between m_amountMin and m_amountMax, while the game uses these flags when it
    /// works out the amount.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            GameObject item = Object.Instantiate(drop.Key, centerPos, Quaternion.identity);
            ItemDrop itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop != null) itemDrop.m_itemData.m_stack = drop.Value;
        }
    }
}
