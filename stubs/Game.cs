// A plain stand-in for the game (Valheim): the player and creatures, items and inventories, the
// stands, the catapult and the incinerator, input, messages and the saved profile, only as far as
// the plug-in and its host call them. No rendering, physics or AI.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Game
{
    public static Game instance;
    public static int m_worldLevel;

    public string m_StartLocation = "StartTemple";
    public float m_saveTimer;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Stores the local player's data in the profile; the autosave timer starts again.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool destroy)
    {
        m_saveTimer = 0f;
        m_playerProfile.SavePlayerData(Player.m_localPlayer);
    }
}

public class PlayerProfile
{
    public long m_playerID;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_customSpawnPoint;
    /// <summary>The player's saved data: its custom data, then its inventory.</summary>
    public byte[] m_playerData;

    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        pkg.Write(player.m_customData);
        player.GetInventory().Save(pkg);
        m_playerData = pkg.GetArray();
    }
}

/// <summary>A creature: its tame state and level are kept in its ZDO.</summary>
public class Character : MonoBehaviour
{
    public string m_name;
    public bool m_dead;

    public bool IsPlayer() => this is Player;
    public bool IsTamed() => GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_tamed);
    public bool IsDead() => m_dead;
    public int GetLevel() => GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level, 1);
}

public class Humanoid : Character
{
    readonly Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Takes that amount of the item out of the inventory and lays it at the character's feet.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount < item.m_stack)
        {
            item.m_stack -= amount;
            inventory.Changed();
            item = item.Clone();
            item.m_stack = amount;
        }
        else if (!inventory.RemoveItem(item))
            return false;
        ItemDrop.DropItem(item, transform.position);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>The creature under the crosshair.</summary>
    public Character m_hoverCreature;
    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    /// <summary>The stand-in has no menus or console that could take the input.</summary>
    public bool TakeInput() => true;
    public Character GetHoverCreature() => m_hoverCreature;
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
}

public class Sadle : MonoBehaviour
{
    /// <summary>The rider's id, 0 for none.</summary>
    public long m_user;

    public bool HaveValidUser() => m_user != 0L;
}

public class Tameable : MonoBehaviour
{
    public bool HaveRider()
    {
        var saddle = GetComponentInChildren<Sadle>();
        return saddle != null && saddle.HaveValidUser();
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
    }
}

/// <summary>The stand-in has no radial or build menu.</summary>
public static class Hud
{
    public static bool InRadial() => false;
    public static bool IsPieceSelectionVisible() => false;
}

/// <summary>The keys and buttons that the host pressed this frame, and the buttons it holds.</summary>
public static class ZInput
{
    public static bool m_gamepadActive;
    public static readonly HashSet<KeyCode> m_keysDown = new HashSet<KeyCode>();
    public static readonly HashSet<string> m_buttonsDown = new HashSet<string>();
    public static readonly HashSet<string> m_buttonsHeld = new HashSet<string>();

    public static bool GetKeyDown(KeyCode key) => m_keysDown.Contains(key);
    public static bool IsGamepadActive() => m_gamepadActive;
    public static bool GetButton(string name) => m_buttonsHeld.Contains(name);
    public static bool GetButtonDown(string name) => m_buttonsDown.Contains(name);
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center,
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>A "$word" becomes its translation; other text stays as it is.</summary>
    public string Localize(string text) =>
        text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out var word) ? word : text;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public class ObjectDB
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

/// <summary>An item lying in the world; its ZDO keeps its stack and custom data.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        if (m_nview != null && m_nview.IsValid())
            Load();
    }

    public void Load() => LoadFromZDO(m_itemData, m_nview.GetZDO());

    /// <summary>Takes the item's state from another object's ZDO.</summary>
    public void LoadFromExternalZDO(ZDO zdo) => LoadFromZDO(m_itemData, zdo);

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        zdo.Set(ZDOVars.s_dataCount, item.m_customData.Count);
        var index = 0;
        foreach (var pair in item.m_customData)
        {
            zdo.Set(("data_" + index).GetStableHashCode(), pair.Key);
            zdo.Set(("data__" + index++).GetStableHashCode(), pair.Value);
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        item.m_customData.Clear();
        for (var index = zdo.GetInt(ZDOVars.s_dataCount) - 1; index >= 0; index--)
            item.m_customData[zdo.GetString(("data_" + index).GetStableHashCode(), "")] =
                zdo.GetString(("data__" + index).GetStableHashCode(), "");
    }

    /// <summary>A new ZDO of the item's prefab at the position; the scene makes its object.</summary>
    public static ZDO DropItem(ItemData item, Vector3 position)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position, item.m_dropPrefab.name.GetStableHashCode());
        zdo.Persistent = true;
        SaveToZDO(item, zdo);
        return zdo;
    }

    public class ItemData
    {
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        /// <summary>Common to every item of a prefab.</summary>
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public enum ItemType
        {
            None,
            Trophy,
        }

        public class SharedData
        {
            public string m_name;
            public string m_description;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_value;
            public ItemType m_itemType;
        }
    }
}

/// <summary>A grid of slots, one item a slot.</summary>
public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    readonly int m_width;
    readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public void Changed() => m_onChanged?.Invoke();

    /// <summary>Puts the item in the first free slot; false when there is none.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (var y = 0; y < m_height; y++)
            for (var x = 0; x < m_width; x++)
                if (IsFree(new Vector2i(x, y)))
                    return Put(item, new Vector2i(x, y), true);
        return false;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => IsFree(pos) && Put(item, pos, true);

    /// <summary>Puts that amount of the item at x, y; tells of the change when changed is set.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool changed)
    {
        if (!IsFree(new Vector2i(x, y)))
            return false;
        item.m_stack = amount;
        return Put(item, new Vector2i(x, y), changed);
    }

    bool IsFree(Vector2i pos) =>
        pos.x >= 0 && pos.x < m_width && pos.y >= 0 && pos.y < m_height &&
        !m_inventory.Exists(item => item.m_gridPos == pos);

    bool Put(ItemDrop.ItemData item, Vector2i pos, bool changed)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
        if (changed)
            Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
            return false;
        Changed();
        return true;
    }

    /// <summary>What a death takes: every item that isn't equipped.</summary>
    public void RemoveUnequipped()
    {
        m_inventory.RemoveAll(item => !item.m_equipped);
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData);
        }
    }

    /// <summary>The saved items, each made anew from its ObjectDB prefab.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (var count = pkg.ReadInt(); count > 0; count--)
        {
            var item = ObjectDB.instance.GetItemPrefab(pkg.ReadString()).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            pkg.ReadDictionary(item.m_customData);
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Container : MonoBehaviour
{
    Inventory m_inventory;

    void Awake() => m_inventory = new Inventory(4, 2);

    public Inventory GetInventory() => m_inventory;
}

public class ItemStand : MonoBehaviour
{
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();

    public bool CanAttach(ItemDrop.ItemData item) => m_supportedTypes.Contains(item.m_shared.m_itemType);
}

public class ArmorStand : MonoBehaviour
{
    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) =>
        slot.m_supportedTypes.Contains(item.m_shared.m_itemType);

    public class ArmorStandSlot
    {
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    }
}

public class Catapult : MonoBehaviour
{
    /// <summary>Anything with a body to throw can be loaded.</summary>
    public bool CanItemBeLoaded(ItemDrop.ItemData item) => item.m_dropPrefab != null;
}

/// <summary>Burns what its container holds when the lever is pulled.</summary>
public class Incinerator : MonoBehaviour
{
    public Container m_container;
    public ZNetView m_nview;
    public bool isInUse;
    public bool m_leverDown;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        m_nview.Register("RPC_RequestIncinerate", RPC_RequestIncinerate);
        m_nview.Register<int>("RPC_IncinerateRespons", RPC_IncinerateRespons);
        m_nview.Register("RPC_AnimateLeverReturn", RPC_AnimateLeverReturn);
    }

    /// <summary>Pulling the lever asks the owner to burn.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || isInUse)
            return false;
        m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_RequestIncinerate");
        return true;
    }

    void RPC_RequestIncinerate(long uid)
    {
        if (!m_nview.IsOwner() || isInUse)
            return;
        isInUse = true;
        m_leverDown = true;
        StartCoroutine(Incinerate(uid));
    }

    IEnumerator Incinerate(long uid)
    {
        // The lid rises for a frame; then the burn.
        yield return null;
        var inventory = m_container.GetInventory();
        var burned = inventory.m_inventory.Count;
        inventory.m_inventory.Clear();
        inventory.Changed();
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLeverReturn");
        isInUse = false;
        m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", burned);
    }

    /// <summary>The requester learns how many items burned.</summary>
    void RPC_IncinerateRespons(long sender, int r) =>
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, r > 0 ? $"{r} items obliterated" : "Nothing to obliterate");

    void RPC_AnimateLeverReturn(long sender) => m_leverDown = false;
}
