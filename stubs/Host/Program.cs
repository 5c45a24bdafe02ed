// The start: stands in for BepInEx loading the plugin, Unity running frames and the game starting
// up, loading a world and spawning the player. It prints the plugin's log and the HUD messages.
using System.IO;
using UnityEngine;

namespace TelbeVikHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Loader.Start(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
            // The player rests under a roof at a camp by the spawn: a fire, their own bed and a boss
            // trophy on a stand.
            Player player = Loader.LocalPlayer;
            Loader.Place("fire_pit", new Vector3(2f, 0f, 0f));
            Loader.Place("bed", new Vector3(0f, 0f, 3f)).GetComponent<Bed>().m_owner = player.GetPlayerID();
            Loader.Place("itemstand", new Vector3(-2f, 0f, 0f)).GetComponent<ItemStand>().m_attachedItem = "TrophyEikthyr";
            player.m_inShelter = true;
            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectResting);
            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
            // A few seconds of game time, each frame calling the plugin's Update.
            Frame.RunFor(5f, 0.1f);
            return 0;
        }
    }
}
