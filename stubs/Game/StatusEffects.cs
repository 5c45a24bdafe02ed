// Stand-in for the game's status effects (global namespace), written for this project only: the
// effects a character carries, with their timers, and the base game's comfort and Rested rules.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// SEMan keeps per-character clones of ObjectDB's status effects. Each Update advances their timers
/// and drops any whose TTL is positive and has run out. SE_Rested sets its TTL from the player's
/// comfort level when it is set up, and again when it is re-added with a time reset. For example,
/// comfort 3 with the defaults gives 300 + 2 × 60 = 420 seconds, which replaces the timer only when
/// less than 420 seconds are left.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public float m_time;
    public Character m_character;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    // A copy for one character, name and all.
    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseCopy();
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        Player player = character as Player;
        if (player != null && m_startMessage.Length > 0) player.Message(m_startMessageType, m_startMessage);
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_raiseSkillModifier;
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    public override void ResetTime()
    {
        UpdateTTL();
    }

    // The timer for the player's comfort, kept when more time is left already.
    public void UpdateTTL()
    {
        Player player = m_character as Player;
        int comfort = player != null ? player.GetComfortLevel() : 1;
        float ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
        if (ttl > m_ttl - m_time)
        {
            m_ttl = ttl;
            m_time = 0f;
        }
    }

    public static int CalculateComfortLevel(Player player)
    {
        return CalculateComfortLevel(player.InShelter(), player.transform.position);
    }

    // 1; under a roof +1 and the best piece of each comfort group within 10 m (ungrouped
    // pieces each once).
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (!inShelter) return comfort;
        comfort++;
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, 10f, pieces);
        Dictionary<Piece.ComfortGroup, int> best = new Dictionary<Piece.ComfortGroup, int>();
        HashSet<string> names = new HashSet<string>();
        foreach (Piece piece in pieces)
        {
            if (piece.m_comfortGroup == Piece.ComfortGroup.None)
            {
                if (names.Add(piece.m_name)) comfort += piece.GetComfort();
                continue;
            }
            int have;
            best.TryGetValue(piece.m_comfortGroup, out have);
            best[piece.m_comfortGroup] = Mathf.Max(have, piece.GetComfort());
        }
        return comfort + best.Values.Sum();
    }
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    // A copy of ObjectDB's effect, set up on the character; an existing one has its time reset.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prefab == null) return null;
        StatusEffect se = prefab.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public void RemoveStatusEffect(int nameHash)
    {
        m_statusEffects.RemoveAll(s => s.NameHash() == nameHash);
    }

    public void RemoveAllStatusEffects()
    {
        m_statusEffects.Clear();
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (SE_Stats s in m_statusEffects.OfType<SE_Stats>()) eitrMultiplier *= s.m_eitrRegenMultiplier;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect s in m_statusEffects.ToList()) s.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
}
