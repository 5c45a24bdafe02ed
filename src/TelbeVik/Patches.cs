/*
 * Harmony patches that hook the game's equip, damage, skill gain, tooltip, menu, spawn, block,
 * stamina, armor, eitr, skills dialog, hover name and chat methods, and hand them to Classes,
 * Perks and ClassPanel. Most hooks act only for the local player while Classes.On is set. They
 * either veto the original with a prefix that returns false, or rescale the original's result in a
 * postfix. Perks.InBlock is shared state: the block prefix sets it and the block postfix clears
 * it, so the stamina prefix can tell that a UseStamina call comes from blocking.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelbeVik
{
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    static class ClassesEquipPatch
    {
        // Before the game tries, so a blocked item never gets equipped
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local player is gated; other humanoids and remote players fall through to
            // the original EquipItem.
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return true;
            string reason;
            if (Classes.CanEquip(p, item, out reason)) return true;
            p.Message(MessageHud.MessageType.Center, reason);
            // Returning false skips EquipItem, and __result false tells the caller the item was
            // not equipped.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    static class ClassesDamagePatch
    {
        /// <summary>
        /// Starts far below the game clock, which begins at zero, so the first blocked axe hit
        /// always shows its message.
        /// </summary>
        static float lastMessage = -100f;

        // Only attacks leaving the local player. Axe hits from a class that can't fight with axes deal no damage and say so.
        static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !Classes.On) return true;
            var p = Player.m_localPlayer;
            // Hits landing on the local player are left alone; only hits the local player deals go
            // on.
            if (p == null || __instance == p) return true;
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker != p) return true;

            // Only hits using the Axes skill are checked here; hits with any other skill go
            // straight to the perks.
            if (hit.m_skill == Skills.SkillType.Axes)
            {
                var weapon = p.GetCurrentWeapon();
                Wpn kind;
                if (weapon != null && Classes.Classify(weapon, out kind) && Classes.IsAxe(kind) && !Classes.HasWeapon(p, kind))
                {
                    // At most one message every 4 seconds, however many blocked hits arrive.
                    if (Time.time - lastMessage > 4f)
                    {
                        lastMessage = Time.time;
                        p.Message(MessageHud.MessageType.TopLeft, "Your class can chop with " + Classes.WeaponName(kind) + " but not fight with them.");
                    }
                    // Skipping Damage means the hit deals nothing, and Perks.OnOutgoingHit is
                    // never reached for it.
                    return false;
                }
            }
            // Perks apply before the hit lands
            Perks.OnOutgoingHit(p, __instance, hit);
            return true;
        }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    static class ClassesSkillPatch
    {
        static bool Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            if (!Classes.On) return true;
            var p = Player.m_localPlayer;
            // Only the local player's own Skills instance is affected; other characters' skill
            // gain runs untouched.
            if (p == null || p.GetSkills() != __instance) return true;
            // Classes.Gain decides whether the original RaiseSkill runs, and may rescale factor by
            // reference before it does.
            return Classes.Gain(p, __instance, skillType, ref factor);
        }
    }

    /// <summary>
    /// The type list picks one GetTooltip overload; the postfix's item parameter binds by name to
    /// that overload's item argument.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    static class ClassesTooltipPatch
    {
        // Green if your class can use it, red if not
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Nothing is added when no classes are loaded or when the item does not classify as a
            // class weapon.
            if (!Classes.On || Classes.All.Count == 0) return;
            Wpn kind;
            if (!Classes.Classify(item, out kind)) return;
            var mine = Classes.HasWeapon(Player.m_localPlayer, kind);
            // The note is green when the local player's class has this weapon kind and red
            // otherwise, followed by every class that has it.
            __result += "\n\n" + (mine ? "<color=#9FD18B>" : "<color=#FF8C7A>") + "Classes: " + Classes.WhoText(kind) + "</color>";
            if (Classes.IsAxe(kind) && !mine) __result += "\n<color=orange>You can chop wood with it, but not fight.</color>";
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    static class ClassesMenuPatch
    {
        // While the class picker is open, Escape closes it instead of reaching the game menu
        static bool Prefix()
        {
            if (!ClassPanel.IsOpen) return true;
            if (Input.GetKeyDown(KeyCode.Escape)) ClassPanel.Close();
            // Menu.Update is skipped on every frame the panel is open, so the game menu neither
            // opens nor reacts while the picker is up.
            return false;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ClassesWeaponLogPatch
    {
        static void Postfix(ObjectDB __instance)
        {
            if (Classes.On) Classes.LogWeapons(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class ClassesSpawnPatch
    {
        /// <summary>
        /// Static, so the skill log is written once per game run, while Publish runs on each spawn
        /// of the local player.
        /// </summary>
        static bool logged;
        static void Postfix(Player __instance)
        {
            if (!Classes.On || __instance != Player.m_localPlayer) return;
            Classes.Publish(__instance);
            if (logged) return;
            logged = true;
            Classes.LogSkills(__instance);
        }
    }

    // Detects a parry of the local player. The postfix still fires when another mod's prefix skips the original.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class PerksBlockPatch
    {
        /// <summary>
        /// AccessTools gives null when a member is not found; the prefix then uses a -1 timer or no
        /// shield, and no parry is recorded.
        /// </summary>
        static readonly FieldInfo BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        static readonly MethodInfo CurrentBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        /// <summary>
        /// Runs first among prefixes so the parry state and InBlock are set before other mods'
        /// prefixes run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Humanoid __instance, Character attacker, ref bool __state)
        {
            // Defaults to false, so the postfix never reports a parry for other characters or
            // while classes are off.
            __state = false;
            if (__instance != Player.m_localPlayer || !Classes.On) return;
            Perks.InBlock = true;
            try
            {
                var shield = CurrentBlocker != null ? CurrentBlocker.Invoke(__instance, null) as ItemDrop.ItemData : null;
                var timer = BlockTimer != null ? (float)BlockTimer.GetValue(__instance) : -1f;
                // A parry needs an attacker, a blocker whose timed-block bonus is above 1, a block
                // timer that is set and under 0.25 seconds, and stamina. For example, a timer of
                // 0.1 with a bonus of 1.5 counts, while a timer of 0.3 does not.
                __state = attacker != null && shield != null && shield.m_shared.m_timedBlockBonus > 1f
                    && timer != -1f && timer < 0.25f && ((Player)__instance).HaveStamina(0f);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs last among postfixes, so InBlock stays set through other mods' block handling.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Humanoid __instance, bool __result, bool __state)
        {
            if (__instance != Player.m_localPlayer) return;
            // Cleared for the local player whether or not classes are on, so a block never leaves
            // it set.
            Perks.InBlock = false;
            // OnParry fires only when the block succeeded, the prefix recorded parry conditions,
            // and the player is not staggering afterwards.
            if (__result && __state && !__instance.IsStaggering()) Perks.OnParry((Player)__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    static class PerksStaminaPatch
    {
        static void Prefix(Player __instance, ref float v)
        {
            // Example: with BulwarkSave at 15, a block cost of 10 stamina becomes 8.5. Outside a
            // block InBlock is false, and every stamina cost passes through unchanged.
            if (Perks.InBlock && Perks.Of(__instance) == PerkId.Bulwark) v *= 1f - Perks.BulwarkSave.Value / 100f;
        }
    }

    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    static class PerksArmorPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // Example: with IronhideArmor at 25, body armor of 40 becomes 50.
            if (Perks.Of(__instance) == PerkId.Ironhide) __result *= 1f + Perks.IronhideArmor.Value / 100f;
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    static class PerksAttackStaminaPatch
    {
        static readonly FieldInfo AttackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        static readonly FieldInfo AttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");

        static void Postfix(Attack __instance, ref float __result)
        {
            // Zero or negative costs are left as they are.
            if (__result <= 0f) return;
            var p = AttackCharacter != null ? AttackCharacter.GetValue(__instance) as Player : null;
            if (p == null || p != Player.m_localPlayer) return;
            var w = AttackWeapon != null ? AttackWeapon.GetValue(__instance) as ItemDrop.ItemData : null;
            // The weapon comes from the attack itself, so Two-Hander judges the weapon actually
            // swung.
            __result *= Perks.StaminaFactor(p, w);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
    static class PerksDrawStaminaPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var p = Player.m_localPlayer;
            // The draw drain is asked per item, so only items the local player has equipped are
            // scaled.
            if (p == null || __result <= 0f || !p.IsItemEquiped(__instance)) return;
            __result *= Perks.StaminaFactor(p, __instance);
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
    static class PerksEitrRegenPatch
    {
        static readonly FieldInfo SEManCharacter = AccessTools.Field(typeof(SEMan), "m_character");

        static void Postfix(SEMan __instance, ref float eitrMultiplier)
        {
            var c = SEManCharacter != null ? SEManCharacter.GetValue(__instance) as Character : null;
            // Perks.Of gives None for null or any non-local character, so only the local player's
            // eitr regeneration is raised.
            if (Perks.Of(c) == PerkId.Arcane) eitrMultiplier *= 1f + Perks.ArcaneEitrRegen.Value / 100f;
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
    static class PerksEitrGearPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // The same Arcane percentage also scales the equipment eitr modifier.
            if (Perks.Of(__instance) == PerkId.Arcane) __result *= 1f + Perks.ArcaneEitrRegen.Value / 100f;
        }
    }

    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    static class ClassesSkillsDialogPatch
    {
        static readonly FieldInfo Elements = AccessTools.Field(typeof(SkillsDialog), "m_elements");
        static readonly FieldInfo BaseListSize = AccessTools.Field(typeof(SkillsDialog), "m_baseListSize");

        // Count and position are the only join between the skill list and the dialog's elements
        static void Postfix(SkillsDialog __instance, Player player)
        {
            if (!Classes.On || player == null || Elements == null) return;
            try
            {
                var elements = Elements.GetValue(__instance) as System.Collections.Generic.List<GameObject>;
                var skills = player.GetSkills().GetSkillList();
                if (elements == null || skills == null) return;
                // def is null when no class is picked; the notes then read "No class picked" or
                // are skipped.
                var def = Classes.Current(player);
                var you = def == null ? "your class" : def.Name;
                // Rows are matched by index up to the shorter list, so a count mismatch leaves the
                // tail unmarked instead of indexing out of range.
                for (int count = Math.Min(elements.Count, skills.Count), i = 0; i < count; i++)
                {
                    var element = elements[i];
                    var sk = skills[i].m_info.m_skill;
                    string note = null, tip = null;
                    GatedSkill gated = Classes.GatedFor(sk);
                    Wpn wpn;
                    if (gated != null)
                    {
                        var yours = def != null && def.Picks.Contains(gated.Name);
                        // Example: an XpMultiplier of 1.5 shows "x1.5" on the class's own picks;
                        // other gated skills show the cap.
                        note = yours ? "<color=#E8B84A>x" + Classes.XpMultiplier.Value.ToString("0.#", CultureInfo.InvariantCulture) + "</color>" : "<color=#8E877C>max " + Classes.OutsideCap.Value + "</color>";
                        tip = yours
                            ? "<color=#E8B84A>" + you + " skill</color>: levels " + Classes.XpMultiplier.Value.ToString("0.#", CultureInfo.InvariantCulture) + "x as fast, up to 100."
                            : (def == null ? "No class picked" : "Not " + ("AEIOU".IndexOf(you[0]) >= 0 ? "an " : "a ") + you + " skill") + ": stops at level " + Classes.OutsideCap.Value + ".";
                        // A pick that covers several skill types names the pick on every member
                        // except the first type.
                        if (gated.Types.Count > 1 && gated.Types[0] != sk)
                        {
                            note += " <color=#8E877C>(" + gated.Name + ")</color>";
                            tip += " Part of the " + gated.Name + " pick.";
                        }
                    }
                    else if (sk != Skills.SkillType.Unarmed && Classes.WeaponKind(sk, false, out wpn) && def != null && !Classes.TrainsWeaponSkill(def, sk))
                    {
                        note = "<color=#8E877C>other classes</color>";
                        tip = "Your class can't use these weapons, so this skill doesn't grow.";
                    }
                    // Rows with nothing to add stay as the game built them.
                    if (note == null) continue;

                    var label = Utils.FindChild(element.transform, "name", Utils.IterativeSearchType.DepthFirst);
                    var text = label != null ? label.GetComponent<TMPro.TMP_Text>() : null;
                    // A missing label or tooltip skips only that part of the row.
                    if (text != null) text.text += "  <size=80%>" + note + "</size>";
                    var tipUi = element.GetComponentInChildren<UITooltip>();
                    if (tipUi != null) tipUi.m_text += "\n\n" + tip;
                }
                // The class row is added after the markers, because it shifts every element.
                AddClassRow(__instance, elements, def);
            }
            catch (Exception e)
            {
                // A failure logs a warning and leaves the dialog however far it got.
                Plugin.Log.LogWarning("Classes: skills screen markers failed: " + e.Message);
            }
        }

        // One more row on top: every element is pushed down by one step and the list grows to fit
        static void AddClassRow(SkillsDialog dialog, System.Collections.Generic.List<GameObject> elements, ClassDef def)
        {
            var list = dialog.m_listRoot;
            if (list == null) return;
            // A row left from an earlier Setup is removed first, so reopening the dialog does not
            // stack rows.
            var old = list.Find(ClassPanel.SkillsRowName);
            if (old != null)
            {
                // Unity's Destroy takes effect only at the end of the frame, so the row is
                // detached first to leave the list at once.
                old.SetParent(null, false);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            var step = dialog.m_spacing;
            foreach (var element in elements) element.transform.GetComponent<RectTransform>().anchoredPosition += new Vector2(0f, -step);
            var baseSize = BaseListSize != null ? (float)BaseListSize.GetValue(dialog) : 0f;
            // Example: spacing 30 with 10 elements gives a height of at least 330, and never less
            // than the dialog's base size.
            list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, (elements.Count + 1) * step));
            var first = elements.Count > 0 ? elements[0].transform.GetComponent<RectTransform>() : null;
            // The first element is passed along, or null when the list is empty.
            ClassPanel.BuildSkillsRow(list, first, step, def);
        }
    }

    [HarmonyPatch(typeof(Player), "GetHoverName")]
    static class ClassesNameTagPatch
    {
        static void Postfix(Player __instance, ref string __result)
        {
            if (!Classes.On || !Classes.NameTags.Value || __instance == Player.m_localPlayer) return;
            var cls = Classes.PublishedClass(__instance);
            // A name already ending in "]" is left alone, so the tag is not added twice.
            if (cls != null && !__result.EndsWith("]")) __result += " [" + cls + "]";
        }
    }

    [HarmonyPatch(typeof(Chat), "OnNewChatMessage")]
    static class ClassesChatPatch
    {
        // Runs before Chat.OnNewChatMessage reads the sender, so the changed name is what gets shown
        static void Prefix(GameObject go, UserInfo sender)
        {
            if (!Classes.On || !Classes.NameTags.Value || go == null || sender == null || sender.Name == null) return;
            var player = go.GetComponent<Player>();
            // Only other players' lines are tagged, as with name tags.
            if (player == Player.m_localPlayer) return;
            var cls = Classes.PublishedClass(player);
            // The sender's name is changed in place, with the same guard against tagging twice.
            if (cls != null && !sender.Name.EndsWith("]")) sender.Name += " [" + cls + "]";
        }
    }
}
