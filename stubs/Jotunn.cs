// Stand-in for Jotunn, the modding library the plugin builds on, written for this project only:
// its GUID, the network-compatibility attribute, the config manager's attribute class, the GUI
// manager (canvas, input block, woodpanels, buttons, fonts, colours) and the item manager's
// status-effect registration.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

// Supplied by Jotunn for the BepInEx configuration manager.
public sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The canvas custom GUI goes on; the host makes it when the game's GUI is up.</summary>
        public static GameObject CustomGUIFront { get; set; }

        /// <summary>True while a mod holds game input; set only through BlockInput.</summary>
        public static bool InputBlocked { get; private set; }

        /// <summary>Set by a host that runs as a dedicated server.</summary>
        public static bool Headless;

        public static bool IsHeadless() { return Headless; }
        public static void BlockInput(bool block) { InputBlocked = block; }

        public Font AveriaSerif = new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };
        public Font NorseBold = new Font { name = "Norsebold" };
        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(0.953f, 0.886f, 0.784f, 1f);

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject go = new GameObject("WoodPanel", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Place(go, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = new GameObject(text, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Place(go, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            Button button = go.AddComponent<Button>();
            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            Text t = label.AddComponent<Text>();
            t.text = text;
            t.font = AveriaSerifBold;
            button.targetGraphic = go.GetComponent<Image>();
            return go;
        }

        private static void Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomStatusEffect> effects = new List<CustomStatusEffect>();

        // Into ObjectDB's status effects at once when ObjectDB is up, else when it awakes.
        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            effects.Add(effect);
            if (ObjectDB.instance != null) AddTo(ObjectDB.instance, effect);
            return true;
        }

        // Called from ObjectDB.Awake, where Jotunn hooks in.
        internal void OnObjectDBAwake(ObjectDB db)
        {
            foreach (CustomStatusEffect effect in effects) AddTo(db, effect);
        }

        private static void AddTo(ObjectDB db, CustomStatusEffect effect)
        {
            if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }
    }
}
