// Stand-in for the game's items: dropped items and their data, the inventory, the item database and portals.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = string.Empty;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
        }

        /// <summary>Shared by every item made from the same prefab.</summary>
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        /// <summary>The item's own saved data.</summary>
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    /// <summary>A dropped item owns a copy of its prefab's data.</summary>
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// This stub's inventory has no size limit, so a non-null item is always added. The game's
    /// inventory refuses an item when it has no room.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_dropPrefab == item.m_dropPrefab && i.m_shared == item.m_shared &&
            i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null) stack.m_stack += item.m_stack;
        else m_inventory.Add(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i.name.GetStableHashCode() == hash);
}

/// <summary>A portal: a wooden one lets through only teleportable items, a stone one (allow all items) lets everything through.</summary>
public class TeleportWorld : MonoBehaviour
{
    public bool m_allowAllItems;
    public Vector3 m_target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Teleport(Player player)
    {
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        player.transform.position = m_target;
        return true;
    }
}
