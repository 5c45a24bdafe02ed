/*
 * Builds and drives a class picker panel on the Jotunn GUI manager's woodpanel, and also the class
 * card row shown on the Combat page. Open calls Build, which lays out the scrolling class list
 * (BuildList, BuildCard) and the detail pane (ShowDetail), and then blocks game input until Close
 * destroys the panel and gives input back. Clicking a card calls Select, which restyles the stored
 * cards, rebuilds the detail pane and calls Refresh. The Choose button goes through OnChoose in
 * two clicks: the first sets the confirm step and the second asks Classes.TryChoose. Static fields
 * hold the open panel, the selection, the confirm flag and the text objects that Refresh rewrites,
 * so only one panel exists at a time; art tiles come from embedded PNGs through a reflected
 * LoadImage and are cached by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TelbeVik
{
    // The class panel: a class picker on the framework's woodpanel, with item icons and emblems,
    // and a class card on the Combat page showing your class and its perk.
    internal static class ClassPanel
    {
        /// <summary>
        /// Object name given to the Combat page card that BuildSkillsRow creates; it is internal,
        /// so it can be matched by name from outside this class.
        /// </summary>
        internal const string SkillsRowName = "AlmerexClassRow";

        /// <summary>
        /// The woodpanel while the panel is open and null otherwise; IsOpen tests it, and both
        /// Build and Close destroy it.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Set only after BlockInput(true) has run in Open, so Close calls BlockInput(false) once,
        /// and only when input was really taken.
        /// </summary>
        private static bool inputBlocked;

        /// <summary>
        /// These fields point into the current panel and are replaced by each Build or ShowDetail;
        /// they go stale after Close, which Refresh guards against by checking root first.
        /// </summary>
        private static RectTransform detail;        // the detail pane, refilled when a class is selected
        private static Text infoText;               // one-line description of what you hover
        private static Text costText;               // change now / locked until ... note
        /// <summary>
        /// The Choose button appears twice: chooseObject is used for its label through
        /// SetButtonText, and chooseButton is used to switch interactable on and off.
        /// </summary>
        private static GameObject chooseObject;
        private static Button chooseButton;
        private static GameObject cancelButton;
        /// <summary>
        /// Static and not cleared by Close, so reopening the panel returns to the last class picked
        /// as long as it is still in Classes.All.
        /// </summary>
        private static ClassDef selected;
        /// <summary>
        /// The second step of the two-click choose: the first Choose click sets it, while Cancel,
        /// Select, Build, Close and a failed TryChoose clear it.
        /// </summary>
        private static bool confirming;

        /// <summary>
        /// Each list card paired with its background image, so Select can swap the card and
        /// card_sel sprites without rebuilding the list; it is cleared whenever the list is rebuilt
        /// or closed.
        /// </summary>
        private static readonly List<KeyValuePair<ClassDef, Image>> cards = new List<KeyValuePair<ClassDef, Image>>();
        /// <summary>
        /// Sprite cache keyed by art name and filled by Art; it outlives Close, so a reopened panel
        /// reuses the sprites already made.
        /// </summary>
        private static readonly Dictionary<string, Sprite> art = new Dictionary<string, Sprite>();
        // LoadImage lives in UnityEngine.ImageConversionModule, which this assembly doesn't reference,
        // so the tiles are loaded through reflection.
        private static readonly MethodInfo LoadImageMethod = FindLoadImage();

        private static MethodInfo FindLoadImage()
        {
            // An assembly-qualified name resolves only when that module is loaded; otherwise this
            // returns null, LoadImageMethod stays null, and Art returns null for every tile, so
            // the panel is built without its drawn art.
            Type t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            // Matches the static LoadImage(Texture2D, byte[]) overload by its exact parameter
            // types, so any other LoadImage overload is not picked.
            return t == null ? null : t.GetMethod("LoadImage",
                BindingFlags.Public | BindingFlags.Static,
                null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
        }

        // Valheim's theme colours.
        private static readonly Color Gold = new Color(0.91f, 0.72f, 0.29f);
        /// <summary>
        /// Gold above is the same colour as the rich-text #E8B84A used in SkillInfo, the legend and
        /// the perk title: 0.91, 0.72 and 0.29 times 255 give E8, B8 and 4A. Grey is used for unlit
        /// labels, taglines and badges.
        /// </summary>
        private static readonly Color Grey = new Color(0.62f, 0.58f, 0.52f);
        private static readonly Color Dim = new Color(0.20f, 0.18f, 0.16f, 0.8f);

        // The panel's size and the layout of the class list and the detail pane, in panel pixels.
        private const float W = 1180f;
        /// <summary>
        /// H also places the warning line near the bottom edge, at H - 46 = 746.
        /// </summary>
        private const float H = 792f;
        /// <summary>
        /// Each card takes CardH + CardGap = 86 pixels. With 12 classes the content is 12 * 86 + 8
        /// = 1040 pixels tall, more than ListH, so BuildList adds a scrollbar.
        /// </summary>
        private const float ListX = 28f, ListY = 128f, ListW = 344f, ListH = 552f;    // the class scroller (86px per card)
        /// <summary>
        /// The detail pane starts 20 pixels right of the list (28 + 344 + 20 = 392) and ends 28
        /// pixels short of the panel's right edge (392 + 760 = 1152, while W is 1180).
        /// </summary>
        private const float DetX = 392f, DetY = 128f, DetW = 760f, DetH = 552f;       // the detail pane
        private const float CardH = 78f;
        private const float CardGap = 8f;

        // One representative item per weapon kind, looked up when the panel builds and skipped
        // quietly if a name isn't there.
        private static readonly Dictionary<Wpn, string[]> KindIcons = new Dictionary<Wpn, string[]>
        {
            { Wpn.Swords,     new[] { "SwordIron", "SwordBronze" } },
            { Wpn.Greatswords, new[] { "THSwordKrom", "THSwordSlayer" } },
            { Wpn.Axes,       new[] { "AxeIron", "AxeBronze" } },
            { Wpn.Battleaxes, new[] { "Battleaxe", "BattleaxeCrystal" } },
            { Wpn.Maces,      new[] { "MaceIron", "MaceBronze" } },
            { Wpn.Sledges,    new[] { "SledgeIron", "SledgeStagbreaker" } },
            { Wpn.Knives,     new[] { "KnifeCopper", "KnifeFlint" } },
            { Wpn.Atgeirs,    new[] { "AtgeirIron", "AtgeirBronze" } },
            { Wpn.Fists,      new[] { "FistFenrirClaw" } },
            { Wpn.Spears,     new[] { "SpearBronze", "SpearFlint" } },
            { Wpn.Crossbows,  new[] { "CrossbowArbalest" } },
            { Wpn.Bows,       new[] { "BowFineWood", "Bow" } },
            { Wpn.Elemental,  new[] { "StaffFireball", "StaffIceShards" } },
            { Wpn.Blood,      new[] { "StaffSkeleton", "StaffShield" } },
            { Wpn.Buckler,    new[] { "ShieldBronzeBuckler", "ShieldIronBuckler" } },
            { Wpn.Round,      new[] { "ShieldBanded", "ShieldWood" } },
            { Wpn.Tower,      new[] { "ShieldIronTower", "ShieldWoodTower" } },
        };

        // Each class's identity on the cards, in place of the bare letter.
        private static readonly Dictionary<string, string[]> Emblems = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Warrior",    new[] { "THSwordKrom", "Battleaxe" } },
            { "Vanguard",   new[] { "SwordIron", "ShieldIronTower" } },
            { "Warden",     new[] { "ShieldBanded", "ShieldIronTower" } },
            { "Ironside",   new[] { "SledgeIron", "MaceIron" } },
            { "Sentinel",   new[] { "AtgeirBronze", "ShieldWoodTower" } },
            { "Raider",     new[] { "SwordBronze", "ShieldWood" } },
            { "Mercenary",  new[] { "MaceNeedle", "Coins" } },
            { "Rogue",      new[] { "KnifeBlackMetal", "ShieldBronzeBuckler" } },
            { "Woodsman",   new[] { "AxeBronze", "BowFineWood" } },
            { "Huntsman",   new[] { "BowHuntsman", "TrophyDeer" } },
            { "Mystic",     new[] { "StaffFireball", "StaffSkeleton" } },
            { "Battlemage", new[] { "SwordMistwalker", "StaffIceShards" } },
        };

        // Each class's one line on the cards.
        private static readonly Dictionary<string, string> Taglines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Warrior",    "Two-handed weapons only, no shield" },
            { "Vanguard",   "Sword and tower shield" },
            { "Warden",     "Every shield: the protector" },
            { "Ironside",   "Heavy blunt and big blades, no magic" },
            { "Sentinel",   "Spear wall" },
            { "Raider",     "Viking raider, no magic" },
            { "Mercenary",  "Heavy weapons for hire" },
            { "Rogue",      "Blade, bow and parry" },
            { "Woodsman",   "Axes and bow" },
            { "Huntsman",   "Every ranged weapon, no shield" },
            { "Mystic",     "Both magics, light weapons" },
            { "Battlemage", "Swords and both magics" },
        };

        // --- hover lines for the weapon kinds ------------------------------------------------

        private static string KindInfo(Wpn w)
        {
            // The hover text for one weapon kind, used in WeaponGroup; any kind not listed gets an
            // empty string, which leaves only the kind's name and its class list in the info line.
            switch (w)
            {
                case Wpn.Swords: return "One-handed swords. Slash damage; fast, and good with a shield.";
                case Wpn.Greatswords: return "Two-handed swords (Krom, Slayer). Huge slash damage, from the Mistlands.";
                case Wpn.Axes: return "One-handed axes. Anyone can chop wood with one; only these classes fight with them.";
                case Wpn.Battleaxes: return "Two-handed axes, Berserkir included. Wide slash swings, from the Swamp. Anyone can chop with them.";
                case Wpn.Maces: return "One-handed clubs and maces. Blunt damage: best against skeletons and Bonemass.";
                case Wpn.Sledges: return "Two-handed clubs. Blunt slams that hit everything around you.";
                case Wpn.Knives: return "Knives and daggers. Fast, with the biggest sneak attack bonus.";
                case Wpn.Atgeirs: return "Atgeirs. Long reach and a spinning attack for crowds.";
                case Wpn.Fists: return "Fist weapons: Fenris claws and knucklechains. Bare hands are open to everyone.";
                case Wpn.Spears: return "Spears: thrust or throw. With an empty off hand they fight like an atgeir.";
                case Wpn.Crossbows: return "Crossbows, from the Mistlands. Hard-hitting bolts.";
                case Wpn.Bows: return "Bows: the main ranged weapon from the first day to the last.";
                case Wpn.Elemental: return "Elemental magic: Embers, Frost, Lightning Strike, Echo Spike. From the Mistlands.";
                case Wpn.Blood: return "Blood magic: Dead Raiser, Protection, Spirit Caller, Northern Vengeance. From the Mistlands.";
                case Wpn.Buckler: return "Bucklers: the best parry, weak block.";
                case Wpn.Round: return "Round shields: solid block and parry.";
                case Wpn.Tower: return "Tower shields: the strongest block, but no parry.";
                default: return "";
            }
        }

        // --- open/close ----------------------------------------------------------------------

        internal static bool IsOpen { get { return root != null; } }

        // True for exactly as long as the panel holds the input.
        internal static bool InputBlocked { get { return inputBlocked; } }

        // Bring the panel up on the framework's woodpanel.
        internal static void Open()
        {
            // Nothing is built in headless mode or before the framework's front canvas exists; the
            // call just returns and leaves any open panel as it is.
            if (GUIManager.IsHeadless() || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            try
            {
                // Build runs first and input is blocked only after it returns, so a Build that
                // throws never leaves input blocked; the flag follows the block so that Close
                // knows to undo it.
                Build();
                GUIManager.BlockInput(true);
                inputBlocked = true;
            }
            catch (Exception e)
            {
                // On failure the error is logged and Close tears down whatever part of the panel
                // Build had already made.
                Plugin.Log.LogError("Classes: the class panel failed to open: " + e);
                Close();
            }
        }

        // Take the panel down and give input back.
        internal static void Close()
        {
            // Unity defers Destroy to the end of the frame, but root is nulled at once, so IsOpen
            // reads false immediately.
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            if (inputBlocked)
            {
                inputBlocked = false;
                GUIManager.BlockInput(false);
            }
            // The confirm step and the card list belong to the panel being closed and are reset;
            // selected is kept for the next Open.
            confirming = false;
            cards.Clear();
        }

        private static void SetButtonText(GameObject button, string s)
        {
            if (button == null)
            {
                return;
            }
            // The framework's button may carry legacy UI Text or TextMeshPro, so the legacy Text
            // is tried first, then TMP_Text; a button with neither keeps its label.
            Text ui = button.GetComponentInChildren<Text>();
            if (ui != null)
            {
                ui.text = s;
                return;
            }
            TMPro.TMP_Text tmp = button.GetComponentInChildren<TMPro.TMP_Text>();
            if (tmp != null)
            {
                tmp.text = s;
            }
        }

        // --- assets --------------------------------------------------------------------------

        // A drawn 9-slice tile from this plugin's embedded art, cached by name.
        private static Sprite Art(string name)
        {
            Sprite cached;
            // A cached sprite is reused unless it was destroyed: destroyed Unity objects compare
            // equal to null, so in that case the tile is loaded again and re-cached.
            if (art.TryGetValue(name, out cached) && cached != null)
            {
                return cached;
            }
            // Embedded resources are looked up under the name TelbeVik.art.<name>.png. A missing
            // resource returns null and is not cached, so every later call looks it up again.
            Stream stream = typeof(ClassPanel).Assembly.GetManifestResourceStream("TelbeVik.art." + name + ".png");
            if (stream == null)
            {
                return null;
            }
            byte[] png;
            // LoadImage takes a byte array, so the whole resource stream is copied into memory
            // first.
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                png = ms.ToArray();
            }
            stream.Dispose();
            // The 2x2 texture is only a starting size; LoadImage replaces its size and pixels with
            // those of the PNG.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (LoadImageMethod == null)
            {
                return null;
            }
            LoadImageMethod.Invoke(null, new object[] { tex, png });
            // Clamp keeps bilinear filtering from sampling the opposite edge of the texture, which
            // would show along the borders of the stretched tiles.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            // The 9-slice margins, in texture pixels: slot keeps 14 pixels at each edge
            // unstretched, and any name starting with card (card and card_sel) keeps 22. Other
            // art, such as the medallion and the divider, has no border and scales as a whole.
            Vector4 border = Vector4.zero;
            if (name == "slot")
            {
                border = new Vector4(14, 14, 14, 14);        // the icon slot
            }
            else if (name.StartsWith("card", StringComparison.Ordinal))
            {
                border = new Vector4(22f, 22f, 22f, 22f);    // the class cards
            }
            // A centre pivot at 100 pixels per unit; Image.Type.Sliced, set by the callers, only
            // works because the border is given here.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, border);
            s.name = "almerex_" + name;
            // Stored even when a cached entry was destroyed, replacing it.
            art[name] = s;
            return s;
        }

        // --- small layout helpers (pieces are laid over the woodpanel by their top-left corner) ---

        private static GameObject NewRect(string name, Transform parent, float x, float y, float w, float h)
        {
            // The object is parented without keeping its world position, so Place sets its
            // position and size relative to the parent alone.
            GameObject o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            Place((RectTransform)o.transform, x, y, w, h);
            return o;
        }

        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Anchors and pivot all sit at the parent's top-left corner, so x runs right and y
            // runs down from that corner: x = 28, y = 128 becomes anchoredPosition (28, -128).
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        private static void Stretch(RectTransform rt, float inset)
        {
            // Fills the parent less inset on all four sides: a 46-pixel slot with inset 5.52 holds
            // an icon 34.96 pixels square.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        private static Font Body { get { return GUIManager.Instance.AveriaSerif; } }
        private static Font Bold { get { return GUIManager.Instance.AveriaSerifBold; } }
        /// <summary>
        /// Falls back to the bold serif when the Norse font is null.
        /// </summary>
        private static Font Title { get { return GUIManager.Instance.NorseBold ?? GUIManager.Instance.AveriaSerifBold; } }

        // A text line with the panel's dark drop shadow, so it reads on any of the art.
        private static Text AddText(Transform parent, string name, string s, Font font, int size,
            Color color, TextAnchor anchor, float x, float y, float w, float h)
        {
            // The shared text builder: every label in the panel and on the Combat card goes
            // through here.
            GameObject go = NewRect(name, parent, x, y, w, h);
            Text t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            // Callers pass <b> and <color> tags in their strings, so rich text is turned on.
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps across its width but may spill past the bottom of its rect; the Combat
            // card's perk switches to Truncate with best fit because it must stay inside its row.
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Text never catches the pointer, so hovers and clicks reach the slot or card
            // underneath.
            t.raycastTarget = false;
            t.text = s;
            // The outline draws the text again in near-black, offset one pixel right and one down.
            Outline shadow = go.AddComponent<Outline>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        // An image; a null sprite draws nothing (so missing assets don't break the layout).
        private static Image AddImage(Transform parent, string name, Sprite sprite, float x, float y, float w, float h)
        {
            GameObject go = NewRect(name, parent, x, y, w, h);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            // An Image with no sprite renders as a solid white rectangle, so the colour is made
            // fully transparent instead.
            if (sprite == null)
            {
                img.color = new Color(0f, 0f, 0f, 0f);
            }
            return img;
        }

        // A pointer trigger that shows a line in the info box.
        private static void Hover(GameObject go, string info)
        {
            // Each call adds a new EventTrigger: entering shows info and leaving restores
            // DefaultInfo. Both go through ShowInfo, which reads the infoText field when the event
            // fires, so they always write into the info line that ShowDetail made most recently.
            EventTrigger trig = go.AddComponent<EventTrigger>();

            EventTrigger.Entry enter = new EventTrigger.Entry();
            enter.eventID = EventTriggerType.PointerEnter;
            enter.callback.AddListener((BaseEventData d) => { ShowInfo(info); });
            trig.triggers.Add(enter);

            EventTrigger.Entry leave = new EventTrigger.Entry();
            leave.eventID = EventTriggerType.PointerExit;
            leave.callback.AddListener((BaseEventData d) => { ShowInfo(DefaultInfo); });
            trig.triggers.Add(leave);
        }

        /// <summary>
        /// The info line's text when nothing is hovered, set by ShowDetail and restored on each
        /// pointer exit.
        /// </summary>
        private const string DefaultInfo = "Hover over a weapon, skill or profession for details.";

        private static void ShowInfo(string s)
        {
            // Guards against a hover event arriving before ShowDetail has made the info line.
            if (infoText != null)
            {
                infoText.text = s;
            }
        }

        // --- game icons ----------------------------------------------------------------------

        // An item's icon by prefab name, or null when it isn't loaded.
        private static Sprite ItemIcon(string prefab)
        {
            // Returns null when the item database isn't ready, the name is empty, the prefab is
            // unknown, or it has no item data or no icons; otherwise it returns the first of the
            // item's icons.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return null;
            }
            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        // A game icon for one weapon kind: a representative from the per-kind list, else the first
        // item the game itself classifies as that kind (this covers modded weapons).
        private static Sprite KindIcon(Wpn w)
        {
            string[] names;
            // Names are tried in table order and the first one that resolves to an icon wins, so
            // the second name is a fallback for the first.
            if (KindIcons.TryGetValue(w, out names))
            {
                foreach (string n in names)
                {
                    Sprite s = ItemIcon(n);
                    if (s != null)
                    {
                        return s;
                    }
                }
            }
            // Fallback: walk every item in the database and return the first icon whose kind
            // matches. Shields are sorted by Classes.ShieldKind from their prefab and display
            // names, and other items by Classes.Classify; items Classify rejects are skipped.
            // Nothing is cached, so a kind with no match walks the whole list on every call.
            if (ObjectDB.instance != null)
            {
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null)
                    {
                        continue;
                    }
                    Wpn k;
                    if (drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    {
                        k = Classes.ShieldKind(go.name, drop.m_itemData.m_shared.m_name);
                    }
                    else if (!Classes.Classify(drop.m_itemData, out k))
                    {
                        continue;
                    }
                    if (k == w && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                    {
                        return drop.m_itemData.m_shared.m_icons[0];
                    }
                }
            }
            return null;
        }

        private static Sprite SkillIcon(GatedSkill g)
        {
            // Skill definitions are fetched through the local player's Skills object by the
            // reflected GetSkillDefMethod, so the method returns null when there is no player or
            // no method.
            Player p = Player.m_localPlayer;
            if (p == null || Classes.GetSkillDefMethod == null)
            {
                return null;
            }
            // Each skill type of the gated skill is tried in order, and the first one whose
            // definition has an icon wins.
            foreach (Skills.SkillType t in g.Types)
            {
                Skills.SkillDef def = null;
                // A failing invoke is swallowed and treated as having no definition, so one bad
                // type just moves on to the next.
                try
                {
                    def = Classes.GetSkillDefMethod.Invoke(p.GetSkills(), new object[] { t }) as Skills.SkillDef;
                }
                catch (Exception)
                {
                }
                if (def != null && def.m_icon != null)
                {
                    return def.m_icon;
                }
            }
            return null;
        }

        // The info-box line for a skill: its name, what the skill does (from its own description),
        // and whether it is a class pick.
        private static string SkillInfo(GatedSkill g, bool pick)
        {
            string desc = "";
            Player p = Player.m_localPlayer;
            // Only the first skill type supplies the description. It is localized and appended
            // after a space, and left out when there is no player, definition, text or
            // Localization instance.
            if (p != null && Classes.GetSkillDefMethod != null && g.Types.Count > 0)
            {
                Skills.SkillDef def = null;
                try
                {
                    def = Classes.GetSkillDefMethod.Invoke(p.GetSkills(), new object[] { g.Types[0] }) as Skills.SkillDef;
                }
                catch (Exception)
                {
                }
                if (def != null && !string.IsNullOrEmpty(def.m_description) && Localization.instance != null)
                {
                    desc = " " + Localization.instance.Localize(def.m_description);
                }
            }
            // XpMultiplier is printed with the format 0.# in the invariant culture, so 2.0 shows
            // as 2x and 1.5 as 1.5x. The two colours match the lit and dark colours of the legend
            // in ShowDetail.
            string verdict = pick
                ? "<color=#E8B84A>Class pick</color>: levels " + Classes.XpMultiplier.Value.ToString("0.#", CultureInfo.InvariantCulture) + "x as fast, up to 100."
                : "<color=#9A938A>Not a pick</color>: stops at level " + Classes.OutsideCap.Value + ".";
            return "<b>" + g.Name + "</b> - " + verdict + desc;
        }

        // The short line under a class's name.
        private static string Tagline(ClassDef c)
        {
            string t;
            // The taglines table is case-insensitive on the class name.
            if (Taglines.TryGetValue(c.Name, out t))
            {
                return t;
            }
            // A class with no table entry gets the names of its first three weapon kinds,
            // comma-joined and passed through Classes.Cap.
            List<string> parts = new List<string>();
            foreach (Wpn w in c.Weapons)
            {
                if (parts.Count < 3)
                {
                    parts.Add(Classes.WeaponName(w));
                }
            }
            return Classes.Cap(string.Join(", ", parts.ToArray()));
        }

        // The class identity before its name: the panel's hand-drawn medallion with the class's
        // own weapon icon laid over it (two, the second mirrored, when there are two).
        // x/y are the top-left of a size x size square.
        private static void Emblem(Transform parent, ClassDef c, float x, float y, float size)
        {
            // The holder is a size by size square carrying the medallion, with preserveAspect set
            // so the round art isn't stretched.
            GameObject holder = NewRect("Emblem", parent, x, y, size, size);

            Image medal = holder.AddComponent<Image>();
            medal.sprite = Art("medallion");
            medal.preserveAspect = true;
            medal.raycastTarget = false;

            // The signature items when the table lists them, otherwise the first items of the class's kinds.
            List<Sprite> icons = new List<Sprite>();
            string[] named;
            // The Emblems table is looked up case-insensitively by class name, and names that
            // don't resolve are dropped. Only when none resolve do the class's weapon kinds fill
            // in, at most two of them.
            if (Emblems.TryGetValue(c.Name, out named))
            {
                foreach (string n in named)
                {
                    Sprite s = ItemIcon(n);
                    if (s != null)
                    {
                        icons.Add(s);
                    }
                }
            }
            if (icons.Count == 0)
            {
                foreach (Wpn w in c.Weapons)
                {
                    if (icons.Count >= 2)
                    {
                        break;
                    }
                    Sprite s = KindIcon(w);
                    if (s != null)
                    {
                        icons.Add(s);
                    }
                }
            }

            // Two icons are drawn at 56% of size and shifted 7% of size to the left and right; a
            // single icon is drawn at 62% and centred. In a 64-pixel card emblem that gives
            // 35.84-pixel icons at -4.48 and +4.48.
            float iconSize = size * (icons.Count > 1 ? 0.56f : 0.62f);
            for (int i = 0; i < icons.Count && i < 2; i++)
            {
                GameObject go = new GameObject("Icon" + i, typeof(RectTransform));
                go.transform.SetParent(holder.transform, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(iconSize, iconSize);
                float offsetX = icons.Count > 1 ? (i == 0 ? -0.07f : 0.07f) * size : 0f;
                rt.anchoredPosition = new Vector2(offsetX, 0f);
                if (icons.Count > 1 && i == 1)
                {
                    rt.localScale = new Vector3(-1f, 1f, 1f);   // the second weapon faces the first
                }
                Image img = go.AddComponent<Image>();
                img.sprite = icons[i];
                img.preserveAspect = true;
                img.raycastTarget = false;
                // A darker, wider shadow than the text outline, offset two pixels right and two
                // down, so the icon stands off the medallion.
                Shadow sh = go.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, 0.7f);
                sh.effectDistance = new Vector2(2f, -2f);
            }
        }

        // --- combat-page class card ----------------------------------------------------------

        // The Combat page's class card, sized from the page's template row. Without a class it
        // says how to choose one.
        internal static void BuildSkillsRow(RectTransform listRoot, RectTransform template, float spacing, ClassDef c)
        {
            // With a template row, the card copies its anchors, pivot, size and x position; y is
            // set to 0.
            GameObject holder = new GameObject(SkillsRowName, typeof(RectTransform));
            holder.transform.SetParent(listRoot, false);
            RectTransform rt = (RectTransform)holder.transform;
            if (template != null)
            {
                rt.anchorMin = template.anchorMin;
                rt.anchorMax = template.anchorMax;
                rt.pivot = template.pivot;
                rt.sizeDelta = template.sizeDelta;
                rt.anchoredPosition = new Vector2(template.anchoredPosition.x, 0f);
            }
            else
            {
                // Without a template, the card stretches across the top of listRoot and is spacing
                // pixels tall.
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(0f, spacing);
                rt.anchoredPosition = Vector2.zero;
            }
            // Measured sizes of 10 pixels or less fall back to 400 wide and spacing tall, so the
            // font sizes worked out below never come out near zero.
            float w = rt.rect.width > 10f ? rt.rect.width : 400f;
            float h = rt.rect.height > 10f ? rt.rect.height : spacing;

            // The hand-drawn card tile as the background.
            Image bg = holder.AddComponent<Image>();
            bg.sprite = Art("card_sel");
            bg.type = Image.Type.Sliced;
            // A multiplier of 3 draws the 22-pixel slice borders of card_sel at a third of their
            // size.
            bg.pixelsPerUnitMultiplier = 3f;
            bg.raycastTarget = false;

            // Without a class, the card is faded to 55% opacity and holds one centred grey line.
            // Best fit shrinks it from 45% of the row height down to size 8 if it doesn't fit; a
            // 40-pixel row starts at 18.
            if (c == null)
            {
                bg.color = new Color(1f, 1f, 1f, 0.55f);
                int ns = Mathf.RoundToInt(h * 0.45f);
                Text none = AddText(holder.transform, "None",
                    "No class yet: " + Classes.HowToChoose() + " to choose one.",
                    Bold, ns, Grey, TextAnchor.MiddleCenter, 0f, 0f, w, h);
                none.resizeTextForBestFit = true;
                none.resizeTextMinSize = 8;
                none.resizeTextMaxSize = ns;
                return;
            }

            // The class identity in its own slot at the left: the same hand-drawn medallion the
            // picker cards carry, with the class's weapons over it, and name + perk beside it.
            float ins = Mathf.Max(2f, h * 0.06f);
            Emblem(holder.transform, c, ins + 2f, ins, h - 2f * ins);

            // The text starts just past a square the height of the row, plus 6. The name gets 30%
            // of the width and the perk the rest, less 10. For w = 400 and h = 40, the name sits
            // at 46, 120 wide, in size 20, and the perk sits at 166, 224 wide, in size 14.
            float xText = h + 6f;
            float maxName = w * 0.30f;
            AddText(holder.transform, "Class", c.Name, Bold,
                Mathf.RoundToInt(h * 0.50f), GUIManager.Instance.ValheimOrange,
                TextAnchor.MiddleLeft, xText, 0f, maxName, h);

            int perkSize = Mathf.RoundToInt(h * 0.36f);
            Text perk = AddText(holder.transform, "Perk",
                "<b>" + Perks.Title(c.Perk) + "</b>: " + Perks.Describe(c.Perk),
                Body, perkSize, GUIManager.Instance.ValheimBeige,
                TextAnchor.MiddleLeft, xText + maxName, 0f, w - xText - maxName - 10f, h);
            // The perk is cut off rather than spilled, and it shrinks down to size 8 to fit its
            // rect.
            perk.verticalOverflow = VerticalWrapMode.Truncate;
            perk.resizeTextForBestFit = true;
            perk.resizeTextMinSize = 8;
            perk.resizeTextMaxSize = perkSize;
        }

        // --- the panel -----------------------------------------------------------------------

        // An icon slot: inactive ones are drawn dim, the badge shows a skill's level multiplier
        // or cap, and hovering shows the info line.
        private static void Slot(Transform parent, Sprite icon, float x, float y, float size,
            bool active, string label, string badge, string info)
        {
            // The slot is placed by its top-left corner like every other piece, so the labels and
            // badges below are positioned from the same x and y.
            GameObject go = NewRect("Slot", parent, x, y, size, size);
            Image bg = go.AddComponent<Image>();
            bg.sprite = Art("slot");
            bg.type = Image.Type.Sliced;
            // When inactive, the slot frame is tinted to 55% grey and 55% alpha.
            bg.color = active ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.55f);
            // Only the frame catches the pointer, so the hover trigger added at the end fires over
            // the whole slot while its icon and texts ignore the pointer.
            bg.raycastTarget = true;
            if (icon != null)
            {
                GameObject iconGo = new GameObject("Icon", typeof(RectTransform));
                iconGo.transform.SetParent(go.transform, false);
                // The icon is inset by 12% of the slot size on every side.
                Stretch((RectTransform)iconGo.transform, size * 0.12f);
                Image img = iconGo.AddComponent<Image>();
                img.sprite = icon;
                img.preserveAspect = true;
                img.raycastTarget = false;
                // darkened when the slot is inactive
                img.color = active ? Color.white : new Color(0.1f, 0.09f, 0.08f, 0.85f);
            }
            if (!string.IsNullOrEmpty(badge))
            {
                // The badge sits at the bottom right inside the slot: an 18-pixel strip starting
                // 20 pixels above the bottom and stopping 4 pixels short of the right edge.
                AddText(go.transform, "Badge", badge, Bold, 13, active ? Gold : Grey,
                    TextAnchor.LowerRight, 0f, size - 20f, size - 4f, 18f);
            }
            if (!string.IsNullOrEmpty(label))
            {
                // The label goes on the parent, not the slot, 1 pixel below it and 22 pixels wider
                // on each side, centred: a 40-pixel slot at x gets a label from x - 22 that is 84
                // wide.
                AddText(parent, "Label", label, Body, 13, active ? GUIManager.Instance.ValheimBeige : Grey,
                    TextAnchor.UpperCenter, x - 22f, y + size + 1f, size + 44f, 18f);
            }
            // Every slot gets a hover trigger, even one with no icon.
            Hover(go, info);
        }

        // A framework button, placed by its top-left corner.
        private static GameObject MakeButton(string text, Transform parent, float x, float y, float w, float h,
            UnityEngine.Events.UnityAction onClick)
        {
            // The framework creates the button at the top-left anchor; Place then resets its
            // anchors, pivot and position so that x and y are the button's top-left corner, like
            // every other piece.
            GameObject go = GUIManager.Instance.CreateButton(text, parent,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, w, h);
            Place((RectTransform)go.transform, x, y, w, h);
            go.GetComponent<Button>().onClick.AddListener(onClick);
            return go;
        }

        private static void Build()
        {
            // Opening again while open replaces the old panel; cards and confirming are reset
            // because they belonged to it.
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            cards.Clear();
            confirming = false;

            ClassDef cur = Classes.Current(Player.m_localPlayer);
            // The previous selection is kept if it is still one of the catalog's classes.
            // Otherwise the panel starts on the player's class, or on the first class, or on null
            // when the catalog is empty.
            if (selected == null || !Classes.All.Contains(selected))
            {
                selected = cur ?? (Classes.All.Count > 0 ? Classes.All[0] : null);
            }

            // The framework's wooden frame at 1180x792.
            root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H, false);
            root.name = "AlmerexClassPanel";
            Transform d = root.transform;

            AddText(d, "Title", cur == null ? "Choose your class" : "Your class: " + cur.Name, Title,
                44, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter, 0f, 14f, W, 54f);
            AddText(d, "Subtitle", "Your class decides your weapons, which skills and professions you master, and a combat perk.",
                Body, 17, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter, 40f, 68f, 1100f, 24f);
            AddImage(d, "Divider", Art("divider"), 100f, 94f, 980f, 30f);
            MakeButton("X", d, 1114f, 18f, 44f, 44f, () => Close());

            // Only one warning line fits, at y = H - 46 = 746. It shows the first config problem
            // with a count of the others (three problems read "... (+2 more, see the log)"), or,
            // when there are no problems, the warning about the professions plugin found by its
            // GUID among the loaded plugins.
            if (Classes.Problems.Count > 0)
            {
                AddText(d, "Problems", "Config: " + Classes.Problems[0] +
                    (Classes.Problems.Count > 1 ? " (+" + (Classes.Problems.Count - 1) + " more, see the log)" : ""),
                    Body, 14, new Color(1f, 0.55f, 0.48f), TextAnchor.MiddleLeft, ListX, H - 46f, W - 60f, 20f);
            }
            else if (Chainloader.PluginInfos.ContainsKey(Classes.ProfessionsGuid))
            {
                AddText(d, "Professions", "Smoothbrain Professions is still installed: classes replace it, remove it from the mod profile.",
                    Body, 14, new Color(1f, 0.55f, 0.48f), TextAnchor.MiddleLeft, ListX, H - 46f, W - 60f, 20f);
            }

            // The list comes before the detail pane; its cards read selected, which was settled
            // above.
            BuildList(d, cur);

            // the detail pane, refilled by ShowDetail
            GameObject det = NewRect("Detail", d, DetX, DetY, DetW, DetH);
            // A 28% black sheet with a faint gold outline marks out the pane; it ignores the
            // pointer, so the slots on it get the hovers.
            Image detBg = det.AddComponent<Image>();
            detBg.color = new Color(0f, 0f, 0f, 0.28f);    // a dark sheet over the panel
            detBg.raycastTarget = false;
            det.AddComponent<Outline>().effectColor = new Color(0.79f, 0.63f, 0.29f, 0.35f);
            // Kept so that ShowDetail can clear and refill the pane on each selection.
            detail = (RectTransform)det.transform;

            // The cost line runs from the list's left edge to 688 (28 + 660), just short of the
            // Cancel button at 702.
            costText = AddText(d, "Cost", "", Body, 16, GUIManager.Instance.ValheimBeige,
                TextAnchor.MiddleLeft, ListX, 690f, 660f, 48f);
            // Cancel only leaves the confirm step; Refresh then hides it again, since it is shown
            // only while confirming.
            cancelButton = MakeButton("Cancel", d, 702f, 690f, 140f, 48f, () =>
            {
                confirming = false;
                Refresh();
            });
            chooseObject = MakeButton("Choose", d, 852f, 690f, 300f, 48f, () => OnChoose());
            chooseButton = chooseObject.GetComponent<Button>();

            // ShowDetail needs detail, which is why it runs after the pane exists; Refresh then
            // sets both buttons and the cost line.
            if (selected != null)
            {
                ShowDetail(selected);
            }
            Refresh();
        }

        // The catalog as a scrolling list of woodpanel cards: emblem, name, one-line tagline.
        private static void BuildList(Transform parent, ClassDef cur)
        {
            // The outer rect is the scroll viewport, and its tint and mask stay put while the
            // content moves.
            GameObject outer = NewRect("ClassList", parent, ListX, ListY, ListW, ListH);
            Image hole = outer.AddComponent<Image>();
            hole.color = new Color(0f, 0f, 0f, 0.22f);          // a dark sheet to read the cards against
            // RectMask2D clips the cards to the list's rect, so cards scrolled past the top or
            // bottom are not drawn over the panel.
            outer.AddComponent<RectMask2D>();                   // clip the cards scrolling past the edges

            // One gap above each card plus one below the last: 12 classes give 12 * 86 + 8 = 1040
            // pixels.
            float contentH = Classes.All.Count * (CardH + CardGap) + CardGap;
            // The content is 14 pixels narrower than the list, leaving room for the scrollbar,
            // which runs from x = 334 to 340.
            GameObject content = NewRect("Content", outer.transform, 0f, 0f, ListW - 14f, contentH);

            ScrollRect sr = outer.AddComponent<ScrollRect>();
            sr.content = (RectTransform)content.transform;
            sr.viewport = (RectTransform)outer.transform;
            sr.horizontal = false;
            sr.vertical = true;
            // Clamped stops the list at its ends instead of letting it bounce past them.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;
            sr.inertia = true;

            // the bar rides just inside the right edge of the list
            if (contentH > ListH)
            {
                // The bar sits 6 pixels in from the top and bottom of the list.
                GameObject bar = NewRect("Scrollbar", outer.transform, ListW - 10f, 6f, 6f, ListH - 12f);
                Image barBg = bar.AddComponent<Image>();
                barBg.color = new Color(0f, 0f, 0f, 0.45f);
                GameObject area = NewRect("Area", bar.transform, 0f, 0f, 6f, ListH - 12f);
                Stretch((RectTransform)area.transform, 0f);
                GameObject handle = NewRect("Handle", area.transform, 0f, 0f, 6f, 40f);
                Stretch((RectTransform)handle.transform, 0f);
                Image handleImg = handle.AddComponent<Image>();
                handleImg.color = new Color(0.79f, 0.63f, 0.29f, 0.85f);
                // BottomToTop matches the ScrollRect's vertical position, where 0 is the bottom
                // and 1 the top, so the handle moves the same way as the content.
                Scrollbar sb = bar.AddComponent<Scrollbar>();
                sb.handleRect = (RectTransform)handle.transform;
                sb.targetGraphic = handleImg;
                sb.direction = Scrollbar.Direction.BottomToTop;
                sr.verticalScrollbar = sb;
                sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }

            // Cards go down from the top at 86-pixel steps: 8, 94, 180 and so on.
            float y = CardGap;
            foreach (ClassDef c in Classes.All)
            {
                // Cards are 316 wide at x = 6, which leaves 8 pixels before the content's edge at
                // 330.
                BuildCard(content.transform, c, cur, 6f, y, ListW - 28f, CardH);
                y += CardH + CardGap;
            }
        }

        // One class card: emblem, name in orange when it is yours, tagline, and who holds it.
        private static void BuildCard(Transform parent, ClassDef c, ClassDef cur, float x, float y, float w, float h)
        {
            // Each card is a Button over its art, so the whole card can be clicked.
            GameObject go = NewRect("Card_" + c.Name, parent, x, y, w, h);
            Image bg = go.AddComponent<Image>();
            // The selected class gets the highlighted tile; Select swaps these sprites later
            // through the cards list.
            bg.sprite = Art(ReferenceEquals(c, selected) ? "card_sel" : "card");
            bg.type = Image.Type.Sliced;
            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = bg;
            // The tints lighten the card on hover and darken it when pressed. selectedColor stays
            // white, so a card that was clicked and still holds UI focus doesn't stay tinted.
            ColorBlock cb = btn.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.0f, 0.93f, 0.78f);
            cb.pressedColor = new Color(0.85f, 0.78f, 0.62f);
            cb.selectedColor = Color.white;
            btn.colors = cb;
            // The lambda captures this card's own class, so each card selects itself.
            btn.onClick.AddListener(() => Select(c));

            // The emblem is h - 14 = 64 pixels square at (8, 7), leaving 7 pixels above and below
            // it.
            Emblem(go.transform, c, 8f, 7f, h - 14f);

            float tx = h + 4f;
            // The player's own class is matched by reference with the object Classes.Current
            // returned.
            bool mine = ReferenceEquals(c, cur);
            AddText(go.transform, "Name", c.Name, Bold, 22,
                mine ? GUIManager.Instance.ValheimOrange : GUIManager.Instance.ValheimBeige,
                TextAnchor.UpperLeft, tx, 10f, w - h - 12f, 28f);
            AddText(go.transform, "Tag", Tagline(c), Body, 14, Grey,
                TextAnchor.UpperLeft, tx, 38f, w - h - 12f, 34f);

            if (mine)
            {
                AddText(go.transform, "Mine", "YOUR CLASS", Bold, 11, Gold,
                    TextAnchor.UpperRight, w - 110f, 8f, 100f, 16f);
            }
            else
            {
                // A non-null result is a holder's name. The card stays clickable; only its frame
                // is dimmed and the name is shown in upper case.
                string holder = Classes.TakenBy(Player.m_localPlayer, c);
                if (holder != null)
                {
                    AddText(go.transform, "Taken", "HELD BY " + holder.ToUpperInvariant(), Bold, 11,
                        new Color(1f, 0.6f, 0.5f), TextAnchor.UpperRight, w - 170f, 8f, 160f, 16f);
                    bg.color = new Color(0.75f, 0.72f, 0.68f, 0.85f);
                }
            }

            // Recorded so that Select can restyle the card without rebuilding it.
            cards.Add(new KeyValuePair<ClassDef, Image>(c, bg));
        }

        private static void Select(ClassDef c)
        {
            // Changing the selection drops any pending confirm, so a confirm started on one class
            // never carries over to another.
            selected = c;
            confirming = false;
            foreach (KeyValuePair<ClassDef, Image> kv in cards)
            {
                // Only the sprites change; the tint from a held class stays on its card.
                kv.Value.sprite = Art(ReferenceEquals(kv.Key, c) ? "card_sel" : "card");
            }
            ShowDetail(c);
            Refresh();
        }

        // The right pane: the class's emblem and name, its combat perk, the weapon grid, and the
        // skill and profession rows. Built once per selection; the info text and costs update in place.
        private static void ShowDetail(ClassDef c)
        {
            // Clears the previous selection's pieces, infoText included. Destroy takes effect at
            // the end of the frame, so the old and new pieces coexist until then.
            for (int i = detail.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(detail.GetChild(i).gameObject);
            }
            Transform d = detail;

            // The emblem runs from y = 12 to 128, which is why DetY, 128, is reused below as the
            // top of the weapon and skill rows inside the pane.
            Emblem(d, c, 16f, 12f, 116f);
            AddText(d, "Name", c.Name, Title, 42, GUIManager.Instance.ValheimOrange,
                TextAnchor.UpperLeft, 146f, 8f, 600f, 50f);
            AddText(d, "Tag", Tagline(c), Body, 18, Grey, TextAnchor.UpperLeft, 148f, 56f, 600f, 24f);

            // the perk: the class's combat bonus, in words
            GameObject perk = NewRect("Perk", d, 146f, 84f, 598f, 48f);
            Image perkBg = perk.AddComponent<Image>();
            perkBg.sprite = Art("card");
            perkBg.type = Image.Type.Sliced;
            perkBg.raycastTarget = false;
            AddText(perk.transform, "Text", "<color=#E8B84A><b>" + Perks.Title(c.Perk) + "</b></color>   " +
                Perks.Describe(c.Perk), Body, 16, GUIManager.Instance.ValheimBeige,
                TextAnchor.MiddleLeft, 14f, 2f, 574f, 44f);

            AddText(d, "WeaponsHead", "Weapons", Bold, 19, GUIManager.Instance.ValheimOrange,
                TextAnchor.MiddleLeft, 18f, DetY + 12f, 200f, 24f);
            // A fixed display order: kinds outside the class's Weapons are shown dim, not hidden.
            Wpn[] melee = { Wpn.Swords, Wpn.Greatswords, Wpn.Axes, Wpn.Battleaxes, Wpn.Maces,
                            Wpn.Sledges, Wpn.Knives, Wpn.Atgeirs, Wpn.Fists };
            Wpn[] ranged = { Wpn.Bows, Wpn.Spears, Wpn.Crossbows };
            Wpn[] magic = { Wpn.Elemental, Wpn.Blood };
            Wpn[] shields = { Wpn.Buckler, Wpn.Round, Wpn.Tower };
            // Melee fills a row of its own. Ranged, magic and shields share the next row, each
            // group starting 26 pixels after the last slot of the one before: ranged from x = 18
            // ends at 18 + 2 * 54 + 46 = 172, so magic runs from 198 to 298 and shields start at
            // 324.
            WeaponGroup(d, c, "Melee", melee, 18f, DetY + 38f);
            float rx = WeaponGroup(d, c, "Ranged", ranged, 18f, DetY + 120f);
            rx = WeaponGroup(d, c, "Magic", magic, rx + 26f, DetY + 120f);
            WeaponGroup(d, c, "Shield", shields, rx + 26f, DetY + 120f);

            // skills, then professions; class picks are lit
            AddText(d, "SkillsHead", "Skills", Bold, 19, GUIManager.Instance.ValheimOrange,
                TextAnchor.MiddleLeft, 18f, DetY + 200f, 200f, 24f);
            // The badge text for a class pick, such as x2 or x1.5, in the same 0.# format as the
            // legend.
            string mult = "x" + Classes.XpMultiplier.Value.ToString("0.#", CultureInfo.InvariantCulture);
            AddText(d, "Legend", "<color=#E8B84A>Lit: levels " + Classes.XpMultiplier.Value.ToString("0.#", CultureInfo.InvariantCulture) +
                "x as fast, up to 100</color>     <color=#9A938A>Dark: stops at " + Classes.OutsideCap.Value + "</color>",
                Body, 14, Grey, TextAnchor.MiddleRight, 300f, DetY + 200f, DetW - 320f, 24f);
            // Skills and professions use the same row builder, 90 pixels apart vertically.
            SkillRow(d, c, Classes.SkillOrder, DetY + 224f, mult);
            AddText(d, "ProfHead", "Professions", Bold, 19, GUIManager.Instance.ValheimOrange,
                TextAnchor.MiddleLeft, 18f, DetY + 290f, 200f, 24f);
            SkillRow(d, c, Classes.ProfessionOrder, DetY + 314f, mult);

            // Made last in the pane, after all the slots whose hovers write into it.
            infoText = AddText(d, "Info", DefaultInfo, Body, 15, GUIManager.Instance.ValheimBeige,
                TextAnchor.MiddleLeft, 18f, DetY + 382f, DetW - 36f, 36f);
        }

        // A labelled group of weapon-kind slots; returns the x where the next group starts.
        private static float WeaponGroup(Transform d, ClassDef c, string label, Wpn[] kinds, float x, float y)
        {
            // The group label sits 20 pixels above its row of slots.
            AddText(d, label, label, Body, 14, Grey, TextAnchor.MiddleLeft, x, y, 120f, 18f);
            float sx = x;
            foreach (Wpn w in kinds)
            {
                // Lit when the class's Weapons contains the kind; the info line names every class
                // that uses it, lit or not.
                bool on = c.Weapons.Contains(w);
                string info = "<b>" + Classes.Cap(Classes.WeaponName(w)) + "</b> - " + KindInfo(w) +
                    "  <color=#9A938A>Classes: " + Classes.WhoText(w) + "</color>";
                // Slots are 46 pixels square at 54-pixel steps, leaving an 8-pixel gap between
                // them.
                Slot(d, KindIcon(w), sx, y + 20f, 46f, on, null, null, info);
                sx += 54f;
            }
            return sx - 8f;   // drop the trailing gap
        }

        // A row of skill or profession slots with a level-multiplier badge when the class picks it.
        private static void SkillRow(Transform d, ClassDef c, List<GatedSkill> list, float y, string mult)
        {
            // Each slot gets an equal share of the 724-pixel width, capped at 90, and Math.Max
            // keeps an empty list from dividing by zero. The 40-pixel slot is centred in its
            // share: with 10 entries the step is 72.4 and the first slot sits at 34.2.
            float step = Math.Min(90f, (DetW - 36f) / Math.Max(1, list.Count));
            float sx = 18f + (step - 40f) / 2f;
            foreach (GatedSkill g in list)
            {
                // Picks are matched by skill name. A pick shows the multiplier badge and lit
                // colours; any other skill shows the OutsideCap level, dimmed.
                bool pick = c.Picks.Contains(g.Name);
                Slot(d, SkillIcon(g), sx, y, 40f, pick, g.Name, pick ? mult : Classes.OutsideCap.Value.ToString(),
                    SkillInfo(g, pick));
                sx += step;
            }
        }

        private static void Refresh()
        {
            // Also covers a Refresh after Close, when the button and text fields still point at
            // the destroyed panel.
            if (root == null || selected == null)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            ClassDef cur = Classes.Current(p);
            // The reason, if any, why the player can't switch to the selected class; it is worked
            // out before the button states are chosen.
            string block = Classes.ChangeBlockReason(p, selected);

            // Cancel is shown only during the confirm step.
            cancelButton.SetActive(confirming);

            // Four states are checked in order: the selected class is already yours (button off,
            // with the wait until the next change or a notice that changes are closed); a change
            // is blocked (button off, reason in red); no first click yet (button on, with the
            // rules, and the first class free); the confirm step (button on, asking to confirm).
            if (ReferenceEquals(cur, selected))
            {
                SetButtonText(chooseObject, "Your class");
                chooseButton.interactable = false;
                // The wait is mentioned only when more than zero days remain.
                double left = Classes.DaysUntilChange(p);
                costText.text = "This is your class. " +
                    (Classes.AllowChange.Value
                        ? (left > 0 ? "You can change class again in " + Classes.FormatDays(left) + ". " : "") + Classes.ChangeRulesText()
                        : "Class changes are closed on this server.");
                return;
            }
            if (block != null)
            {
                SetButtonText(chooseObject, "Choose " + selected.Name);
                chooseButton.interactable = false;
                costText.text = "<color=#FF9C8A>" + block + "</color>";
                return;
            }
            if (!confirming)
            {
                SetButtonText(chooseObject, (cur == null ? "Choose " : "Change to ") + selected.Name);
                chooseButton.interactable = true;
                costText.text = cur == null
                    ? "Your first class is free. " + Classes.ChangeRulesText()
                    : Classes.ChangeRulesText();
                return;
            }
            SetButtonText(chooseObject, "Confirm: " + selected.Name);
            chooseButton.interactable = true;
            // For a change, the first 21 characters of the rules text, the length of "Changing
            // class later ", are dropped and "This " is put before the rest. For a first class,
            // the rules are shown, or a warning that it can't be changed later when changes are
            // off.
            costText.text = "<color=#FFD27F>Become " + selected.Name + "?</color> " +
                (cur == null
                    ? (Classes.AllowChange.Value ? Classes.ChangeRulesText() : "You can't change it later.")
                    : "This " + Classes.ChangeRulesText().Substring("Changing class later ".Length));
        }

        private static void OnChoose()
        {
            // Guards against a Choose click with an empty catalog, where Build left selected null.
            if (selected == null)
            {
                return;
            }
            // The first click only enters the confirm step; nothing is chosen until the button is
            // pressed again.
            if (!confirming)
            {
                confirming = true;
                Refresh();
                return;
            }
            // A null result means the class was taken; any other value is the reason it was
            // refused, and either way the confirm step ends here.
            string blocked = Classes.TryChoose(Player.m_localPlayer, selected);
            confirming = false;
            if (blocked != null)
            {
                // Refresh first resets the buttons for the unconfirmed state, and then the cost
                // line is overwritten with the refusal so it stays visible.
                Refresh();
                costText.text = "<color=#FF9C8A>" + blocked + "</color>";
                return;
            }
            // On success the panel closes and gives input back.
            Close();
        }
    }
}
