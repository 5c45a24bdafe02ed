/*
 * Binds every comfort and Rested setting into one section of a BepInEx ConfigFile and keeps each
 * ConfigEntry in a public static field for other code to read. Bind must run with the plugin's
 * config file before any field is read; until then each field is null. Each entry gets a default,
 * a value range where one is given, and admin-only menu attributes whose Order values fall from
 * 200 to 110 in binding order.
 */
using BepInEx.Configuration;

namespace ComfortAudit.Rules
{
    // Everything the comfort and Rested rules read is bound here and edited in this menu
    // (BepInEx ConfigurationManager) - nothing is hardcoded.
    //
    // Section "7 - Comfort" keeps this block apart from the other modules' bindings in the menus.
    public static class RulesConfig
    {
        /// <summary>
        /// BepInEx keys saved values by section and key, so renaming this section leaves existing
        /// saved settings unread and every entry falls back to its default.
        /// </summary>
        private const string Section = "7 - Comfort";

        public static ConfigEntry<bool> Enabled;

        // how many different pieces of each KIND count. Default 3: comfort rewards
        // building rather than hoarding.
        public static ConfigEntry<int> PiecesPerKind;
        /// <summary>
        /// Radius in metres, held to 5 to 50 by its range.
        /// </summary>
        public static ConfigEntry<float> ComfortRadius;
        public static ConfigEntry<int> SittingComfort;
        public static ConfigEntry<int> BedComfort;
        public static ConfigEntry<int> TrophyComfort;

        // the whole Rested curve is bound, not hardcoded
        public static ConfigEntry<int> ReferenceComfort;
        public static ConfigEntry<float> MinMinutes;
        public static ConfigEntry<float> MinutesAtReference;
        public static ConfigEntry<float> MinStaminaRegen;
        public static ConfigEntry<float> StaminaRegenAtReference;

        /// <summary>
        /// Read elsewhere; this class only binds it.
        /// </summary>
        public static ConfigEntry<bool> KeepThroughLogout;

        /// <summary>
        /// Rebinding the same section and key on a ConfigFile returns the existing entry, so a
        /// second call reassigns the fields without duplicating settings.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Local helper so each entry gets a fresh attribute object that carries its own Order.
            ConfigurationManagerAttributes Admin(int order) => new ConfigurationManagerAttributes
            {
                Order = order,
                IsAdminOnly = true
            };

            // Bool entries pass null for acceptable values, since true and false need no range.
            Enabled = cfg.Bind(Section, "Enabled", true,
                new ConfigDescription(
                    "The pack's comfort and Rested rules. Off: comfort and Rested work as in the " +
                    "base game, and the panel just explains them.",
                    null, Admin(200)));

            PiecesPerKind = cfg.Bind(Section, "PiecesPerKind", 3,
                new ConfigDescription(
                    "How many different pieces of each kind count (fires, beds, seats, tables, banners, " +
                    "rugs...). The best ones count; copies of the same piece never do. The base game counts 1.",
                    new AcceptableValueRange<int>(1, 10), Admin(190)));

            // default 20, enough to score two fires in one room.
            ComfortRadius = cfg.Bind(Section, "ComfortRadius", 20f,
                new ConfigDescription(
                    "Metres around you that furniture counts from. The base game uses 10.",
                    new AcceptableValueRange<float>(5f, 50f), Admin(180)));

            // SittingComfort and BedComfort are separate bonuses; the bed text says it replaces
            // the sitting bonus rather than adding to it.
            SittingComfort = cfg.Bind(Section, "SittingComfort", 2,
                new ConfigDescription("Extra comfort while sitting.", new AcceptableValueRange<int>(0, 10), Admin(170)));

            BedComfort = cfg.Bind(Section, "BedComfort", 4,
                new ConfigDescription("Extra comfort while lying in a bed (instead of the sitting bonus).", new AcceptableValueRange<int>(0, 10), Admin(165)));

            // Stored under the key "BossTrophyComfort", not the field's name, so the file and menu
            // show that key.
            TrophyComfort = cfg.Bind(Section, "BossTrophyComfort", 1,
                new ConfigDescription(
                    "Extra comfort for each different boss trophy on an item stand nearby. Like furniture, it only counts under a roof.",
                    new AcceptableValueRange<int>(0, 5), Admin(160)));

            // The minimum of 2 keeps the reference apart from comfort 1, so the straight line the
            // text describes always has two distinct ends. With the defaults it runs from 2
            // minutes at comfort 1 to 30 minutes at comfort 70, which is 28/69, about 0.41 minutes
            // per comfort point.
            ReferenceComfort = cfg.Bind(Section, "ReferenceComfort", 70,
                new ConfigDescription(
                    "The comfort where Rested lasts MinutesAtReference and gives StaminaRegenAtReference. " +
                    "Both rise in a straight line from comfort 1 to here, and keep rising past it with no limit.",
                    new AcceptableValueRange<int>(2, 200), Admin(150)));

            // Stored under "MinutesAtComfort1" while the field is MinMinutes; the description of
            // ReferenceComfort refers to the other keys by name.
            MinMinutes = cfg.Bind(Section, "MinutesAtComfort1", 2f,
                new ConfigDescription("How long Rested lasts at comfort 1.", new AcceptableValueRange<float>(0.5f, 60f), Admin(140)));

            MinutesAtReference = cfg.Bind(Section, "MinutesAtReference", 30f,
                new ConfigDescription(
                    "How long Rested lasts at ReferenceComfort. 30 minutes is one full Valheim day. " +
                    "Comfort above ReferenceComfort lasts longer still.",
                    new AcceptableValueRange<float>(1f, 120f), Admin(135)));

            // Stored under "StaminaRegenAtComfort1". Values are fractions, so the default 0.5
            // rises to 2 at the reference comfort, from +50% to +200%.
            MinStaminaRegen = cfg.Bind(Section, "StaminaRegenAtComfort1", 0.5f,
                new ConfigDescription(
                    "Rested's stamina regen bonus at comfort 1 (0.5 = +50%). Rested gives nothing else: " +
                    "no health regen, eitr regen or skill XP bonus.",
                    new AcceptableValueRange<float>(0f, 5f), Admin(130)));

            StaminaRegenAtReference = cfg.Bind(Section, "StaminaRegenAtReference", 2f,
                new ConfigDescription(
                    "Rested's stamina regen bonus at ReferenceComfort (2 = +200%). Comfort above " +
                    "ReferenceComfort gives more still.",
                    new AcceptableValueRange<float>(0f, 5f), Admin(125)));

            KeepThroughLogout = cfg.Bind(Section, "KeepRestedThroughLogout", true,
                new ConfigDescription(
                    "Logging out keeps Rested: it comes back with the time it had left and the same " +
                    "stamina regen when you next enter that character's world. Dying still ends it.",
                    null, Admin(110)));
        }
    }
}
