/*
 * Applies the steady-hands perk to the Hooked assembly's fishing minigame through reflection
 * alone, so nothing here binds to that assembly at compile time. Patch scans the loaded assemblies
 * and caches the needed types and members in static fields. It then hooks the session's Start
 * method with a prefix and a postfix. The prefix decides whether the original Start runs at all.
 * The postfix reads the live session through the cached members and rescales its fish and bar by
 * the angler level, so Patch must run before any session starts.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Hooked is a separate mod, so everything in it is resolved by name at runtime. If present,
    /// steady hands scales the fish's speed and thrash toward calm when a session starts and grows
    /// the player's bar, on top of Hooked's own skill tuning.
    /// </summary>
    internal static class HookedBridge
    {
        /// <summary>
        /// True only after the Start hook is installed; it stays false when the assembly or a
        /// required member is missing, or when patching throws.
        /// </summary>
        internal static bool Found;

        internal static void Patch(Harmony h)
        {
            try
            {
                Assembly hk = null;
                // Assemblies are matched case-insensitively by simple name, and the first match
                // wins.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (string.Equals(a.GetName().Name, "Hooked", StringComparison.OrdinalIgnoreCase)) { hk = a; break; }
                if (hk == null) { Plugin.Log("Hooked not loaded: minigame perks off."); return; }
                s_session = hk.GetType("Hooked.Fishing.FishingSession");
                s_bar = hk.GetType("Hooked.Fishing.BobberBar");
                var tuning = hk.GetType("Hooked.Fishing.DifficultyTuning");
                if (s_session == null || s_bar == null || tuning == null)
                { Plugin.Warn("Hooked: FishingSession/BobberBar not found (different version?): minigame perks off."); return; }
                // Members are looked up with public and non-public, static and instance flags
                // together, so their visibility on the other side does not matter. Optional
                // members that are not found stay null, and AfterStart skips their steps.
                const BindingFlags all = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance;
                s_active = s_session.GetProperty("Active", all);
                s_sessBar = s_session.GetField("Bar", all);
                s_sessPlayer = s_session.GetField("player", all);
                s_sessPreset = s_session.GetField("preset", all);
                s_sessSkill = s_session.GetField("SkillLevel", all);
                s_sessBase = s_session.GetField("baseDifficulty", all);
                s_barDifficulty = s_bar.GetField("Difficulty", all);
                s_barHeight = s_bar.GetField("BarHeight", all);
                s_barMin = s_bar.GetField("MinDifficulty", all);
                s_barTrack = s_bar.GetField("TrackHeight", all);
                s_barWander = s_bar.GetField("WanderScale", all);
                s_presetEscape = tuning.GetField("Escape", all);
                // The overload is picked by its exact parameter list, FishingFloat then Fish. Only
                // Start, Bar, Difficulty and BarHeight are required; every other member is
                // optional.
                var start = s_session.GetMethod("Start", all, null, new Type[] { typeof(FishingFloat), typeof(Fish) }, null);
                if (start == null || s_sessBar == null || s_barDifficulty == null || s_barHeight == null)
                { Plugin.Warn("Hooked: session members not found: minigame perks off."); return; }
                // The prefix and postfix are named by string, so BeforeStart and AfterStart must
                // keep these exact names.
                h.Patch(start, prefix: new HarmonyMethod(typeof(HookedBridge), "BeforeStart"),
                                postfix: new HarmonyMethod(typeof(HookedBridge), "AfterStart"));
                Found = true;
                Plugin.Log("Hooked minigame perks on.");
            }
            catch (Exception ex) { Plugin.Warn("Hooked bridge: " + ex.Message); }
        }

        /// <summary>
        /// Harmony skips the original Start when a prefix returns false, so the Hooked session does
        /// not start while Minigame.Active is true.
        /// </summary>
        private static bool BeforeStart() => !Minigame.Active;

        private static void AfterStart()
        {
            try
            {
                // With the professions API inactive no tuning is applied, even though the prefix
                // has already run.
                if (!DraravoProfessions.Api.Active) return;
                // Active is read as a static property, and a null result ends the tuning.
                var session = s_active != null ? s_active.GetValue(null, null) : null;
                if (session == null) return;
                // When the player field is not found, the session is taken to be the local
                // player's.
                var player = s_sessPlayer != null ? s_sessPlayer.GetValue(session) as Player : Player.m_localPlayer;
                if (player != null && player != Player.m_localPlayer) return; // someone else's fight
                var bar = s_sessBar.GetValue(session);
                if (bar == null) return;
                float lvl = Plugin.Level();
                // Below the steady-hands level the level is treated as 0, so each curve gives its
                // level-0 value. With the defaults that is speed 1.0, thrash 1.0 and no extra bar.
                if (lvl < Plugin.SteadyLevel.Value) lvl = 0f;
                // When a curve text has no valid points, Curve falls back to 1 for speed and
                // thrash and to 0 for the bar. The clamps bound what a bad config can produce.
                // Example with the default speed curve at level 20: halfway between 10:0.9 and
                // 30:0.75 gives 0.825.
                float speed = Mathf.Clamp(Plugin.Curve(Plugin.SpeedCurve.Value, lvl, 1f), 0.1f, 2f);
                float thrash = Mathf.Clamp(Plugin.Curve(Plugin.ThrashCurve.Value, lvl, 1f), 0f, 2f);
                float extra = Mathf.Max(0f, Plugin.Curve(Plugin.BarCurve.Value, lvl, 0f));
                // the fish: base and bar difficulty scale with speed, thrash on the preset
                if (s_sessBase != null) s_sessBase.SetValue(session, (float)s_sessBase.GetValue(session) * speed);
                float diff = (float)s_barDifficulty.GetValue(bar);
                float min = s_barMin != null ? (float)s_barMin.GetValue(null) : 0f;
                // Difficulty never drops below the static MinDifficulty, so 50 × 0.6 = 30 holds
                // unless the minimum is higher. Without that field the floor is 0.
                s_barDifficulty.SetValue(bar, Mathf.Max(min, diff * speed));
                // the bar: a longer bar, capped at a fraction of the track
                float h = (float)s_barHeight.GetValue(bar);
                float track = s_barTrack != null ? (float)s_barTrack.GetValue(null) : 0f;
                float h2 = h + extra;
                // Example: a height of 100 plus 24 extra at level 30 gives 124, but a track of 130
                // caps it at 117. A missing or zero track leaves the height uncapped.
                if (track > 0f) h2 = Mathf.Min(h2, track * 0.9f);
                s_barHeight.SetValue(bar, h2);
                // WanderScale is multiplied by the same speed factor as the difficulty.
                if (s_barWander != null) s_barWander.SetValue(bar, (float)s_barWander.GetValue(bar) * speed);
                if (s_sessPreset != null && s_presetEscape != null)
                {
                    var preset = s_sessPreset.GetValue(session);
                    float e = (float)s_presetEscape.GetValue(preset);
                    s_presetEscape.SetValue(preset, e * thrash);
                    s_sessPreset.SetValue(session, preset); // structs: write the tuned copy back
                }
                if (lvl > 0f) Plugin.Log("angler " + Mathf.FloorToInt(lvl) + ": fish speed x" + speed.ToString("0.00") + ", thrash x" + thrash.ToString("0.00") + ", bar " + h.ToString("0") + " -> " + h2.ToString("0"));
            }
            catch (Exception ex) { Plugin.Warn("Hooked angler tuning: " + ex.Message); }
        }

        /// <summary>
        /// Patch fills these and AfterStart reads them; all of them stay null when the assembly is
        /// absent.
        /// </summary>
        private static Type s_session, s_bar;
        private static PropertyInfo s_active;
        private static FieldInfo s_sessBar, s_sessPlayer, s_sessPreset, s_sessSkill, s_sessBase, s_barDifficulty, s_barHeight, s_barMin, s_barTrack, s_barWander, s_presetEscape;
    }
}
