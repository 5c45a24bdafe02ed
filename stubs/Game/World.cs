// Stand-in for the game's world, startup and screen types (global namespace, plus
// Steamworks.SteamUtils), written for this project only from what the plugin calls. It keeps the
// plain state its callers rely on; no networking, rendering or real platform is behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Singletons register themselves in Awake through static instance fields, and everything else is
/// in-memory state. That state covers item and effect lists searched by name or stable hash, a
/// per-view string store, lower-cased global keys and a word table for $-token localization. Static
/// flags make the platform and Steam calls throw until their init steps have run.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    // The first descendant with that name, depth first.
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.gameObject.name == aName) return child;
            Transform found = FindChild(child, aName, searchType);
            if (found != null) return found;
        }
        return null;
    }
}

public interface IMonoUpdater
{
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        // Where Jotunn hooks in to add its registered status effects.
        Jotunn.Managers.ItemManager.Instance.OnObjectDBAwake(this);
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.FirstOrDefault(i => i != null && i.name == name);
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    }
}

// World time runs with the frames.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public double m_netTime;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }
}

public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    // False for a character another client owns.
    public bool m_local = true;

    public string GetString(string name, string defaultValue = "")
    {
        string value;
        return m_strings.TryGetValue(name, out value) ? value : defaultValue;
    }

    public void Set(string name, string value)
    {
        m_strings[name] = value;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.m_local; }
}

// Global keys as the game keeps them: lower case, the value after the first word.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();

    private void Awake()
    {
        instance = this;
    }

    public void SetGlobalKey(string name)
    {
        string[] parts = name.Trim().Split(new[] { ' ' }, 2);
        m_globalKeys[parts[0].ToLowerInvariant()] = parts.Length > 1 ? parts[1] : "";
    }

    public bool GetGlobalKey(string name, out string value)
    {
        return m_globalKeys.TryGetValue(name.ToLowerInvariant(), out value);
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(name.ToLowerInvariant());
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;

    private void Awake()
    {
        instance = this;
    }
}

// One per session.
public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>Every message shown, in order, as the player sees it.</summary>
    public static readonly List<string> Shown = new List<string>();

    public static void Show(MessageType type, string text)
    {
        Shown.Add(text);
        System.Console.WriteLine("[HUD " + type + "] " + text);
    }
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "";

    // Made on first use, which picks the startup language.
    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetStartupLanguage();
            }
            return m_instance;
        }
    }

    private void SetStartupLanguage()
    {
        SetupLanguage(PlatformPrefs.GetString("language", "English"));
    }

    public bool SetupLanguage(string language)
    {
        // This stub only records the language name and always reports success, where the game
        // loads that language's translations. Here, words come only from AddWord.
        m_language = language;
        return true;
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void AddWord(string key, string value)
    {
        m_words[key] = value;
    }

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", m =>
        {
            string word;
            return m_words.TryGetValue(m.Value.Substring(1), out word) ? word : m.Value;
        });
    }
}

public static class PlatformInitializer
{
    private static bool s_preferencesLoaded;

    public static bool PlatformInitialized { get; private set; }

    public static bool PreferencesInitialized
    {
        get
        {
            if (!PlatformInitialized) throw new InvalidOperationException("The platform is still initializing.");
            return s_preferencesLoaded;
        }
    }

    // The host brings the platform up, then loads its settings.
    public static void InitializePlatform() { PlatformInitialized = true; }
    public static void LoadPreferences() { s_preferencesLoaded = true; }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> s_values = new Dictionary<string, string>();

    public static string GetString(string key, string defaultValue)
    {
        if (!PlatformInitializer.PreferencesInitialized) throw new InvalidOperationException("Platform preferences are not loaded.");
        string value;
        return s_values.TryGetValue(key, out value) ? value : defaultValue;
    }

    // Keys are prefixed on a Steam Deck, which only Steam can tell.
    public static bool MigratePlatformKeyIfNeeded(string key, out string prefixedKey)
    {
        Steamworks.SteamAPI.EnsureInitialized();
        bool deck = Steamworks.SteamUtils.IsSteamRunningOnSteamDeck();
        prefixedKey = (deck ? "deck_" : "") + key;
        return deck;
    }
}

namespace Steamworks
{
    public static class SteamAPI
    {
        private static bool s_initialized;

        // The host starts Steam.
        public static bool Init()
        {
            s_initialized = true;
            return true;
        }

        internal static void EnsureInitialized()
        {
            if (!s_initialized) throw new InvalidOperationException("Steamworks is not initialized.");
        }
    }

    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck()
        {
            SteamAPI.EnsureInitialized();
            // This stub always returns false, so no preference key ever gets the deck prefix;
            // Steamworks reports the actual device.
            return false;
        }
    }
}

// Escape opens or closes the game menu.
public class Menu : MonoBehaviour
{
    private static bool s_visible;

    public static bool IsVisible() { return s_visible; }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) s_visible = !s_visible;
    }
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class UserInfo
{
    public string Name;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    public List<string> m_chatBuffer = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() { return m_hasFocus; }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
    {
        m_chatBuffer.Add(sender.Name + ": " + text);
    }
}

// Screens the stand-in never opens.
public static class Console { public static bool IsVisible() { return false; } }
public static class TextInput { public static bool IsVisible() { return false; } }
public static class Minimap { public static bool InTextInput() { return false; } }
public static class StoreGui { public static bool IsVisible() { return false; } }
public static class Hud { public static bool IsPieceSelectionVisible() { return false; } }
