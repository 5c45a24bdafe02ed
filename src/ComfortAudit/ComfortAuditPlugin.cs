using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using ComfortAudit.Rules;
using UnityEngine;

namespace ComfortAudit
{
    /// <summary>
    /// The comfort and Rested part, set up from the plugin's Awake into the plugin's own config.
    /// </summary>
    public static class ComfortAuditPlugin
    {
        public static ManualLogSource Log;

        /// <summary>True once Init has bound and registered everything; the part's patches are applied only then.</summary>
        public static bool Active { get; private set; }

        public static void Init(ConfigFile cfg, GameObject host)
        {
            Log = TelbeVik.Plugin.Log;
            RulesConfig.Bind(cfg);
            GoodSleep.Bind(cfg);
            GoodSleep.Register();
            Active = true;
        }

        /// <summary>The part's own types: namespace ComfortAudit and below.</summary>
        public static bool Owns(Type t)
        {
            string ns = t.Namespace;
            return ns != null && (ns == "ComfortAudit" || ns.StartsWith("ComfortAudit.", StringComparison.Ordinal));
        }
    }
}
