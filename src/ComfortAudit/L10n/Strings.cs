using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;

namespace ComfortAudit.L10n
{
    /// <summary>
    /// The English text of the part's $almerex_ tokens, added to the game's Localization each time it sets up a language.
    /// </summary>
    [HarmonyPatch]
    public static class Strings
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "$almerex_posture_bed", "Lying in bed" },
            { "$almerex_posture_sit", "Sitting" },
            { "$almerex_se_goodsleep", "Good Sleep" },
            { "$almerex_se_goodsleep_tooltip", "You slept well in your own bed: faster health regeneration." },
            { "$almerex_se_goodsleep_start", "You slept well." },
            { "$almerex_rested_kept", "Rested kept from your last session: {0} left." },
        };

        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        [HarmonyPostfix]
        public static void Register(Localization __instance)
        {
            foreach (KeyValuePair<string, string> kv in English)
                __instance.AddWord(kv.Key.Substring(1), kv.Value);
        }

        /// <summary>The token's text with its arguments filled in; an unknown token stays as it is.</summary>
        public static string Get(string token, params object[] args)
        {
            string text;
            if (!English.TryGetValue(token, out text)) text = token;
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }
}
