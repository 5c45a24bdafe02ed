// Stand-in for the game's characters, combat and skills (global namespace), written for this
// project only from what the plugin calls. The formulas the plugin rewrites keep the shape
// src/TelbeVik/SkillRules.cs describes; a hit's damage really comes off the target's health.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Imitates the game's combat, equipment and skill classes for the plugin to call and patch. A hit
/// goes to Character.Damage, which first asks the virtual BlockAttack. Humanoid answers from the
/// shield timer that RaiseShield starts and Update advances, so a block or parry needs the shield
/// raised before the hit lands. Player keeps a static list of live players through Awake and
/// OnDestroy, and owns a Skills object. The skill factor, the level divided by 100, is 0 until
/// RaiseSkill or GetSkillList creates the skill, and it feeds running, jumping, sneaking, swimming
/// and crafting. SkillsDialog rebuilds one row per known skill on each Setup.
/// </summary>
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce;

        public float GetTotal() { return m_damage + m_blunt + m_slash + m_pierce; }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public bool m_ranged;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Skills.SkillType m_skill;
    private Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() { return m_attacker; }
    public float GetTotalDamage() { return m_damage.GetTotal(); }
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
}

public class Character : MonoBehaviour
{
    private ZNetView m_nview;
    protected SEMan m_seman;

    public string m_name = "";
    public bool m_boss;
    public int m_level = 1;
    public float m_health = 100f;
    public float m_jumpForce = 8f;
    // Stagger damage that staggers this character.
    public float m_staggerLimit = 50f;
    public float m_staggerDamage;
    // The force of the last jump.
    public float m_lastJumpForce;
    private float m_damageTaken;
    private float m_staggerTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        if (m_staggerTimer > 0f) m_staggerTimer -= Time.deltaTime;
    }

    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public int GetLevel() { return m_level; }
    public float GetHealth() { return m_health - m_damageTaken; }
    public float GetHealthPercentage() { return GetHealth() / m_health; }
    public bool IsStaggering() { return m_staggerTimer > 0f; }
    public bool IsDead() { return GetHealth() <= 0f; }
    public SEMan GetSEMan() { return m_seman; }
    public virtual string GetHoverName() { return m_name; }
    public virtual float GetSkillFactor(Skills.SkillType skill) { return 0f; }
    public virtual bool HaveStamina(float amount = 0f) { return true; }
    public virtual void UseStamina(float stamina) { }

    internal void Stagger()
    {
        m_staggerDamage = 0f;
        m_staggerTimer = 1f;
    }

    // The hit comes off health: twice while staggered, times the backstab bonus on a sneak
    // attack. Stagger builds with the damage times the hit's stagger multiplier.
    public void Damage(HitData hit)
    {
        if (IsDead() || BlockAttack(hit, hit.GetAttacker())) return;
        float damage = hit.GetTotalDamage();
        if (IsStaggering()) damage *= 2f;
        if (hit.m_backstabBonus > 1f) damage *= hit.m_backstabBonus;
        m_staggerDamage += hit.GetTotalDamage() * hit.m_staggerMultiplier;
        if (!IsStaggering() && m_staggerDamage >= m_staggerLimit) Stagger();
        m_damageTaken += damage;
        if (IsDead()) OnDeath();
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) { return false; }
    protected virtual void OnDeath() { }

    public void Jump()
    {
        float skill = GetSkillFactor(Skills.SkillType.Jump);
        m_lastJumpForce = m_jumpForce * (1f + skill * 0.4f);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    public float m_blockStaminaDrain = 10f;
    // Seconds since the shield went up; -1 while it is down.
    private float m_blockTimer = -1f;

    protected override void Update()
    {
        base.Update();
        if (m_blockTimer >= 0f) m_blockTimer += Time.deltaTime;
    }

    public void RaiseShield(bool up)
    {
        m_blockTimer = up ? 0f : -1f;
    }

    public Inventory GetInventory() { return m_inventory; }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                UnequipItem(m_rightItem);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem);
                m_chestItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem);
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        return m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? m_leftItem : null;
    }

    private ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_leftItem ?? GetCurrentWeapon();
    }

    // With the shield up the hit is blocked for block stamina; within 0.25 s of raising a shield
    // with a timed block bonus it is a parry, which staggers the attacker.
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (m_blockTimer < 0f || blocker == null || !HaveStamina()) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer < 0.25f;
        UseStamina(m_blockStaminaDrain);
        if (parry && attacker != null) attacker.Stagger();
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID = 1;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private Skills m_skills;

    public float m_stamina = 100f;
    public float m_eitr;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    // 0 in the dark, 1 in full light; and how far enemies see the player, as a factor.
    public float m_lightLevel = 1f;
    public float m_stealthFactor = 1f;

    // State the host sets: where the player is and how they sit.
    public bool m_inShelter;
    public bool m_sitting;
    public bool m_inBed;
    public CraftingStation m_currentStation;
    public bool m_sleeping;
    public Transform m_attachPoint;

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills(this);
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() { return s_players; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public override string GetHoverName() { return m_playerName; }
    public override bool IsPlayer() { return true; }
    public Skills GetSkills() { return m_skills; }
    public override float GetSkillFactor(Skills.SkillType skill) { return m_skills.GetSkillFactor(skill); }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public bool InShelter() { return m_inShelter; }
    public bool IsSitting() { return m_sitting; }
    public bool InBed() { return m_inBed; }
    public int GetComfortLevel() { return SE_Rested.CalculateComfortLevel(this); }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.Show(type, Localization.instance.Localize(msg));
    }

    public override bool HaveStamina(float amount = 0f) { return m_stamina > amount; }

    public override void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
    }

    public void AddEitr(float v) { m_eitr += v; }

    public float GetBodyArmor()
    {
        return m_inventory.GetEquippedItems().Sum(i => i.m_shared.m_armor);
    }

    public float GetEquipmentEitrRegenModifier()
    {
        return m_inventory.GetEquippedItems().Sum(i => i.m_shared.m_eitrRegenModifier);
    }

    public float GetRunSpeedFactor()
    {
        float skill = m_skills.GetSkillFactor(Skills.SkillType.Run);
        return 1f + skill * 0.25f;
    }

    public bool CheckRun(float dt)
    {
        float skill = m_skills.GetSkillFactor(Skills.SkillType.Run);
        float drain = m_runStaminaDrain * dt * Mathf.Lerp(1f, 0.5f, skill);
        if (!HaveStamina(drain)) return false;
        UseStamina(drain);
        return true;
    }

    public void UpdateStealth()
    {
        float light = m_lightLevel;
        float skill = m_skills.GetSkillFactor(Skills.SkillType.Sneak);
        m_stealthFactor = Mathf.Lerp(0.5f + light * 0.5f, 0.2f + light * 0.4f, skill);
    }

    public void OnSwimming(float dt)
    {
        float skill = m_skills.GetSkillFactor(Skills.SkillType.Swim);
        float drain = Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, skill);
        UseStamina(drain * dt);
    }

    // The player's save: what the profile keeps of them.
    public Dictionary<string, string> Save()
    {
        return new Dictionary<string, string>(m_customData);
    }

    public void OnSpawned()
    {
    }

    protected override void OnDeath()
    {
        m_seman.RemoveAllStatusEffects();
    }

    public void SleepIn(Bed bed)
    {
        m_attachPoint = bed.transform;
        m_inBed = true;
        SetSleeping(true);
    }

    public void WakeUp()
    {
        SetSleeping(false);
        m_inBed = false;
        m_attachPoint = null;
    }

    private void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }
}

public class Attack
{
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    public float m_attackStamina = 20f;

    // The swing: its stamina is spent up front.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (!m_character.HaveStamina(stamina)) return false;
        m_character.UseStamina(stamina);
        return true;
    }

    public float GetAttackStamina()
    {
        return m_attackStamina;
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride, All
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    // The skills this player can have; a mod's skill is known once its SkillDef is added here.
    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private readonly Player m_player;

    public Skills(Player player)
    {
        m_player = player;
        foreach (SkillType t in System.Enum.GetValues(typeof(SkillType)))
        {
            if (t == SkillType.None || t == SkillType.All) continue;
            m_skills.Add(new SkillDef { m_skill = t, m_icon = new Sprite { name = t.ToString() }, m_description = "$skill_" + t.ToString().ToLowerInvariant() + "_description" });
        }
    }

    private SkillDef GetSkillDef(SkillType type)
    {
        return m_skills.FirstOrDefault(d => d.m_skill == type);
    }

    private Skill GetSkill(SkillType type)
    {
        Skill skill;
        if (m_skillData.TryGetValue(type, out skill)) return skill;
        SkillDef def = GetSkillDef(type);
        if (def == null) return null;
        skill = new Skill { m_info = def };
        m_skillData[type] = skill;
        return skill;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        Skill skill;
        return m_skillData.TryGetValue(skillType, out skill) ? skill.m_level / 100f : 0f;
    }

    // Experience goes into the accumulator; each full point of it is a level, up to 100.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill == null) return;
        skill.m_accumulator += factor;
        while (skill.m_accumulator >= 1f && skill.m_level < 100f)
        {
            skill.m_accumulator -= 1f;
            skill.m_level += 1f;
        }
    }

    public List<Skill> GetSkillList()
    {
        return m_skills.Select(d => GetSkill(d.m_skill)).ToList();
    }
}

public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public float m_spacing = 32f;
    private readonly List<GameObject> m_elements = new List<GameObject>();
    private float m_baseListSize;

    private void Awake()
    {
        GameObject list = new GameObject("SkillList", typeof(RectTransform));
        list.transform.SetParent(transform, false);
        m_listRoot = (RectTransform)list.transform;
        m_listRoot.sizeDelta = new Vector2(400f, 400f);
        m_baseListSize = m_listRoot.rect.height;
    }

    // One row per skill: a "name" label and the row's tooltip.
    public void Setup(Player player)
    {
        foreach (GameObject old in m_elements) Destroy(old);
        m_elements.Clear();
        List<Skills.Skill> skills = player.GetSkills().GetSkillList();
        for (int i = 0; i < skills.Count; i++)
        {
            GameObject row = new GameObject("SkillElement", typeof(RectTransform));
            row.transform.SetParent(m_listRoot, false);
            RectTransform rt = (RectTransform)row.transform;
            rt.sizeDelta = new Vector2(400f, m_spacing);
            rt.anchoredPosition = new Vector2(0f, -i * m_spacing);
            GameObject label = new GameObject("name", typeof(RectTransform));
            label.transform.SetParent(row.transform, false);
            label.AddComponent<TMP_Text>().text = skills[i].m_info.m_skill.ToString();
            row.AddComponent<UITooltip>().m_text = Localization.instance.Localize(skills[i].m_info.m_description);
            m_elements.Add(row);
        }
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_baseListSize, skills.Count * m_spacing));
    }
}
