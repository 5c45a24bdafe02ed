// Stand-in for the game's items, inventory, crafting, boats and building pieces (global
// namespace), written for this project only from what the plugin calls.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates the game's item, inventory, crafting and building types for the plugin to read and
/// patch. Inventory.AddItem clones a prefab's ItemData, so each copy shares the prefab's
/// SharedData. Humanoid's EquipItem marks a copy equipped, and GetEquippedItems filters on that
/// mark. InventoryGui builds its player grid in Awake. On a craft it adds one stack, enlarged with
/// a chance equal to the bonus chance times the crafting factor; for example, 0.25 × 0.5 gives
/// 0.125. Ship and Piece keep static lists of live instances through Awake and OnDestroy.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Bow, Shield, Chest, Trophy, TwoHandedWeapon, TwoHandedWeaponLeft }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Sprite[] m_icons = new Sprite[0];
            public float m_timedBlockBonus = 1f;
            public float m_armor;
            public float m_eitrRegenModifier;
            public float m_drawStaminaDrain;
        }

        // Shared by every copy of the item, as in the game.
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public bool m_equipped;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public float GetDrawStaminaDrain()
        {
            return m_shared.m_drawStaminaDrain;
        }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool upgrade = false)
        {
            return Localization.instance.Localize(item.m_shared.m_name + "\n" + item.m_shared.m_description);
        }
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // A stack of the prefab's item.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    public int CountItems(string name)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Mathf.Max(0, System.Math.Min(amount, item.m_stack));
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.Where(i => i.m_equipped).ToList();
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;

    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

public class CraftingStation : MonoBehaviour
{
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public string m_topic = "";
    public GameObject m_tooltipPrefab;
#pragma warning disable CS0169 // read and written by the plugin through reflection
    private RectTransform m_anchor;
    private Vector2 m_fixedPosition;
#pragma warning restore CS0169
}

public class InventoryElement : MonoBehaviour
{
    public UITooltip m_tooltip;
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public float m_craftBonusChance = 0.25f;
    public int m_craftBonusAmount = 1;
    private Recipe m_craftRecipe;

    public static bool IsVisible() { return false; }

    // The player grid, whose element prefab carries the item tooltip box.
    private void Awake()
    {
        instance = this;
        GameObject element = new GameObject("InventoryElement");
        element.SetActive(false);
        UITooltip tip = element.AddComponent<UITooltip>();
        tip.m_tooltipPrefab = new GameObject("InventoryTooltip");
        element.AddComponent<InventoryElement>().m_tooltip = tip;
        GameObject grid = new GameObject("PlayerGrid");
        grid.transform.SetParent(transform, false);
        m_playerGrid = grid.AddComponent<InventoryGrid>();
        m_playerGrid.m_elementPrefab = element;
    }

    // The Craft button: one craft of the recipe for the local player.
    public void OnCraftPressed(Recipe recipe)
    {
        m_craftRecipe = recipe;
        DoCrafting(Player.m_localPlayer);
    }

    private void DoCrafting(Player player)
    {
        int quality;
        ItemDrop.ItemData singleReqItem;
        int amount = m_craftRecipe.GetAmount(1, out quality, out singleReqItem, 1);
        int total = amount;
        // What earlier bonuses of this craft added; none on a single craft.
        int added = 0;
        if (Random.value < m_craftBonusChance * player.GetSkillFactor(Skills.SkillType.Crafting))
        {
            int extra = added + m_craftBonusAmount;
            total += extra;
        }
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, total);
    }
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public float m_sailForceFactor = 0.05f;
    public float m_backwardForce = 1f;

    private void Awake()
    {
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public int GetComfort()
    {
        return m_comfort;
    }

    // The live pieces with comfort within the radius.
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
        }
    }
}

public class ItemStand : MonoBehaviour
{
    // The prefab name of what hangs on the stand; empty when nothing does.
    public string m_attachedItem = "";

    public int GetAttachedItem()
    {
        return string.IsNullOrEmpty(m_attachedItem) ? 0 : m_attachedItem.GetStableHashCode();
    }
}

public class Bed : MonoBehaviour
{
    public long m_owner;

    public bool IsMine()
    {
        return Player.m_localPlayer != null && m_owner == Player.m_localPlayer.GetPlayerID();
    }
}
