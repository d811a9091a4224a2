/*
 * Adds fishing perks keyed to the Fishing profession level from the DraravoProfessions API, plus a
 * per-player catch log. Awake binds the config, registers the perk ladder and two
 * profession-window actions, then applies the Harmony patches and the optional bridge. Curve turns
 * the config's level:value strings into piecewise-linear multipliers. Float setup rescales stamina
 * cost and line reach. The pickup prefix adjusts quality, records the log, raises skill and passes
 * a flag to the postfix, which may add a second fish. Fish-sense pins live in a static list that
 * Update clears after a minute.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Per-player fish log kept in the player's custom data: count, best quality and perfect catches per species.
    /// </summary>
    internal static class FishLog
    {
        /// <summary>
        /// The stored value holds entries of the form name|count|best|perfect, joined by ';'.
        /// </summary>
        private const string Key = "vf_log";
        /// <summary>
        /// Best is the highest quality landed so far; Perfect counts perfect catches.
        /// </summary>
        private sealed class Entry { public int Count, Best, Perfect; }

        /// <summary>
        /// Rebuilds the dictionary from the player's string on every call, with no cache, so each
        /// Record is a full load, edit and save. Entries with fewer than four fields or a
        /// non-integer number are dropped, and a repeated name keeps its last entry. Keys compare
        /// ordinally, so names that differ only in case stay separate.
        /// </summary>
        private static Dictionary<string, Entry> Load(Player p)
        {
            var d = new Dictionary<string, Entry>(StringComparer.Ordinal);
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out var s) || string.IsNullOrEmpty(s)) return d;
            foreach (var part in s.Split(';'))
            {
                var f = part.Split('|');
                if (f.Length >= 4 && int.TryParse(f[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var c)
                                  && int.TryParse(f[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var b)
                                  && int.TryParse(f[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var q))
                    d[f[0]] = new Entry { Count = c, Best = b, Perfect = q };
            }
            return d;
        }

        /// <summary>
        /// Any ';' or '|' inside a name becomes a space, so the entry still splits into exactly
        /// four fields on load. Without a player or custom-data map nothing is written.
        /// </summary>
        private static void Save(Player p, Dictionary<string, Entry> d)
        {
            if (p == null || p.m_customData == null) return;
            var sb = new System.Text.StringBuilder();
            foreach (var kv in d)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key.Replace(';', ' ').Replace('|', ' ')).Append('|').Append(kv.Value.Count)
                  .Append('|').Append(kv.Value.Best).Append('|').Append(kv.Value.Perfect);
            }
            p.m_customData[Key] = sb.ToString();
        }

        /// <summary>
        /// A new name gets a note and a fresh entry before counting, so a first catch ends with
        /// Count 1 and Best set by the check below. The personal-best note is skipped while Best is
        /// still 0, so a first catch never announces a record. Example: best 2 and quality 3 give a
        /// note with two stars (quality minus one), then Best becomes 3. On an exception the
        /// warning is logged and the saved log stays as it was.
        /// </summary>
        internal static void Record(Player p, string name, int quality, bool perfect)
        {
            try
            {
                if (p == null || string.IsNullOrEmpty(name)) return;
                var d = Load(p);
                if (!d.TryGetValue(name, out var e)) { e = new Entry(); d[name] = e; DraravoProfessions.Api.Note("New species in your fish log: " + name + "."); }
                e.Count++;
                if (quality > e.Best)
                {
                    if (e.Best > 0) DraravoProfessions.Api.Note("Personal best " + name + ": " + (quality > 1 ? new string('★', quality - 1) : "no stars") + ".");
                    e.Best = quality;
                }
                if (perfect) e.Perfect++;
                Save(p, d);
            }
            catch (Exception ex) { Plugin.Warn("fish log: " + ex.Message); }
        }

        /// <summary>
        /// Reads only the local player's log. It lists the species sorted case-insensitively, each
        /// with its count, best stars and perfect catches, and ends with the totals.
        /// </summary>
        internal static string Show()
        {
            var p = Player.m_localPlayer;
            if (p == null) return "Not in game.";
            var d = Load(p);
            if (d.Count == 0) return "Your fish log is empty. Land a fish in the Draravo fight to start it.";
            var keys = new List<string>(d.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            var sb = new System.Text.StringBuilder();
            int tot = 0, perf = 0;
            foreach (var k in keys)
            {
                var e = d[k]; tot += e.Count; perf += e.Perfect;
                // Best shows quality minus one stars, and quality 1 or lower shows 'plain'.
                sb.Append(k).Append(": ").Append(e.Count).Append(e.Count == 1 ? " caught" : " caught")
                  .Append(", best ").Append(e.Best > 1 ? new string('★', e.Best - 1) : "plain");
                if (e.Perfect > 0) sb.Append(", ").Append(e.Perfect).Append(" perfect");
                sb.Append('\n');
            }
            sb.Append("\n").Append(d.Count).Append(" species, ").Append(tot).Append(" fish, ").Append(perf).Append(" perfect catches.");
            return sb.ToString();
        }
    }

    /// <summary>
    /// The hard dependency requires the professions API at the given version or later. The soft one
    /// only orders loading when that mod is present, which is why HookedBridge looks its assembly
    /// up by name.
    /// </summary>
    [BepInPlugin(Guid, "WeldaVex", Version)]
    [BepInDependency("fentetor.draravo.professions", "0.6.0")]
    [BepInDependency("Azumatt.Hooked", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.draravo.fishing";
        public const string Version = "1.2.0";
        private const string Prof = "Fishing";

        /// <summary>
        /// Perk checks read these values at each use, but the ladder texts built in Awake capture
        /// them once at startup.
        /// </summary>
        internal static ConfigEntry<int> SteadyLevel, DoubleLevel, LineLevel, BigLevel, SenseLevel, BoatLevel, MasterLevel;
        internal static ConfigEntry<float> DoubleChance, LineSaving, BigChance, SenseRange, BoatBonus, MasterDoubleChance;
        internal static ConfigEntry<string> SpeedCurve, BarCurve, ThrashCurve;
        /// <summary>
        /// Fish keeps its item in a non-public field, and ItemOf reads it through this cached
        /// FieldInfo.
        /// </summary>
        private static readonly FieldInfo s_fishItem = AccessTools.Field(typeof(Fish), "m_itemDrop");
        internal static Plugin Instance;

        /// <summary>
        /// Log and Warn dereference Instance, so they work only after Awake has set it.
        /// </summary>
        internal static void Log(string m) => Instance.Logger.LogInfo(m);
        internal static void Warn(string m) => Instance.Logger.LogWarning(m);
        internal static ItemDrop ItemOf(Fish f) => f != null ? s_fishItem.GetValue(f) as ItemDrop : null;

        /// <summary>
        /// Instance is set first because Log and Warn need it. The config is bound before the
        /// ladder so the perk texts show the configured levels and percentages, with 0.25 shown as
        /// 25%. Patching comes last: first the two attribute-driven patch classes, then the bridge,
        /// which patches only when it finds its target.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            SteadyLevel = Config.Bind("Perks", "SteadyHandsLevel", 10, "Steady hands: from this level the Hooked fish moves slower and the catch bar grows with your level (see the curves).");
            SpeedCurve = Config.Bind("Perks", "FishSpeedByLevel", "0:1.0, 10:0.9, 30:0.75, 50:0.6, 75:0.45, 100:0.4",
                "Hooked fish speed multiplier by Angler level (level:multiplier, straight lines between). Everyone else uses the level-0 value.");
            ThrashCurve = Config.Bind("Perks", "ThrashByLevel", "0:1.0, 30:0.7, 50:0.5, 75:0.3, 100:0.2", "Hooked escape/thrash difficulty multiplier by Angler level.");
            BarCurve = Config.Bind("Perks", "BarBonusByLevel", "0:0, 10:8, 30:24, 50:48, 75:72, 100:96", "Extra catch-bar height (pixels) by Angler level, on top of Hooked's own skill bonus.");
            DoubleLevel = Config.Bind("Perks", "DoubleCatchLevel", 30, "Double catch level.");
            DoubleChance = Config.Bind("Perks", "DoubleCatchChance", 0.25f, "Double catch: chance a landed fish comes with a second one.");
            LineLevel = Config.Bind("Perks", "StrongLineLevel", 35, "Strong line level.");
            LineSaving = Config.Bind("Perks", "StrongLineStaminaSaving", 0.30f, "Strong line: reeling and holding a hooked fish cost this much less stamina.");
            BigLevel = Config.Bind("Perks", "BigCatchLevel", 45, "Big catch level.");
            BigChance = Config.Bind("Perks", "BigCatchChance", 0.25f, "Big catch: chance a landed fish is one size bigger.");
            SenseLevel = Config.Bind("Perks", "FishSenseLevel", 50, "Fish sense level (button in the Professions window).");
            SenseRange = Config.Bind("Perks", "FishSenseRange", 80f, "Fish sense: fish within this range are marked on the map for a minute.");
            BoatLevel = Config.Bind("Perks", "BoatAnglerLevel", 55, "Boat angler level.");
            BoatBonus = Config.Bind("Perks", "BoatAnglerLineBonus", 0.50f, "Boat angler: the line reaches this much further and breaks this much later (fishing from a moving ship).");
            MasterLevel = Config.Bind("Perks", "MasterAnglerLevel", 100, "Master angler level.");
            MasterDoubleChance = Config.Bind("Perks", "MasterAnglerDoubleChance", 0.50f, "Master angler: Double catch chance becomes this.");
            Minigame.Bind(Config);

            DraravoProfessions.Content.AddAction(Prof, SenseLevel.Value, "Read the water", FishSense);
            DraravoProfessions.Content.AddAction(Prof, 0, "Fish log", () => FishLog.Show());
            DraravoProfessions.Api.RegisterLadder(Prof, "WeldaVex " + Version,
                "The game's Fishing skill. Simple Bait is open to everyone; Forest Bait and every bait above it, lures and modded rods are yours to make, by tier. " +
                "Your tier materials (fish oil, glue, salt...) go into fish dishes, capes and magic gear.",
                new DraravoProfessions.Api.Perk(SteadyLevel.Value, "Steady hands",
                    "Fish finder: hold a rod with nothing cast to see what swims within 15 m and the bait each takes. " +
                    "The fish fights less as you level: longer rests and shorter runs in the Draravo fight (Hooked: slower fish, bigger bar)."),
                new DraravoProfessions.Api.Perk(DoubleLevel.Value, "Double catch",
                    Mathf.RoundToInt(DoubleChance.Value * 100f) + "% chance a landed fish comes with a second one."),
                new DraravoProfessions.Api.Perk(LineLevel.Value, "Strong line",
                    "Reeling and holding a hooked fish cost " + Mathf.RoundToInt(LineSaving.Value * 100f) + "% less stamina."),
                new DraravoProfessions.Api.Perk(BigLevel.Value, "Big catch",
                    Mathf.RoundToInt(BigChance.Value * 100f) + "% chance a landed fish is one size bigger."),
                new DraravoProfessions.Api.Perk(SenseLevel.Value, "Fish sense",
                    "'Read the water' in this window marks every fish within " + Mathf.RoundToInt(SenseRange.Value) + " m on the map for a minute."),
                new DraravoProfessions.Api.Perk(BoatLevel.Value, "Boat angler",
                    "Your line reaches " + Mathf.RoundToInt(BoatBonus.Value * 100f) + "% further and breaks that much later: fish from a moving ship."),
                new DraravoProfessions.Api.Perk(MasterLevel.Value, "Master angler",
                    "Double catch " + Mathf.RoundToInt(MasterDoubleChance.Value * 100f) + "%, and the fish barely fights (speed x0.4).")
            );

            var h = new Harmony(Guid);
            h.PatchAll(typeof(Patches));
            h.PatchAll(typeof(Minigame.MinigamePatches));
            HookedBridge.Patch(h);
            Logger.LogInfo("WeldaVex " + Version + " loaded.");
        }

        /// <summary>
        /// Every perk check and every curve lookup goes through this profession level.
        /// </summary>
        internal static int Level() => DraravoProfessions.Api.PerkLevel(Prof);

        /// <summary>
        /// Parses comma-separated level:value pairs with the invariant culture. A segment is
        /// skipped when it has no colon after its first character or a number fails to parse.
        /// Points are sorted by level: a level below the first point takes its value, one above the
        /// last takes the last value, and anything between two points is interpolated. Example, the
        /// default speed curve at level 40 lies between 30:0.75 and 50:0.6, so t = 0.5 and the
        /// result is 0.675. With no valid point the fallback is returned.
        /// </summary>
        internal static float Curve(string text, float level, float fallback)
        {
            var pts = new List<KeyValuePair<float, float>>();
            foreach (var seg in (text ?? string.Empty).Split(','))
            {
                int i = seg.IndexOf(':');
                if (i <= 0) continue;
                if (float.TryParse(seg.Substring(0, i).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float a)
                 && float.TryParse(seg.Substring(i + 1).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float b))
                    pts.Add(new KeyValuePair<float, float>(a, b));
            }
            if (pts.Count == 0) return fallback;
            pts.Sort((x, y) => x.Key.CompareTo(y.Key));
            if (level <= pts[0].Key) return pts[0].Value;
            for (int i = 1; i < pts.Count; i++)
                if (level <= pts[i].Key)
                {
                    // The divisor is at least 0.01 so that two points at the same level cannot
                    // divide by zero.
                    float t = (level - pts[i - 1].Key) / Mathf.Max(0.01f, pts[i].Key - pts[i - 1].Key);
                    return Mathf.Lerp(pts[i - 1].Value, pts[i].Value, t);
                }
            return pts[pts.Count - 1].Value;
        }

        //-- read the water ------------------------------------------------------------------

        private static readonly List<Minimap.PinData> s_sensePins = new List<Minimap.PinData>();
        /// <summary>
        /// Time.time after which Update removes the pins.
        /// </summary>
        private static float s_senseUntil;

        /// <summary>
        /// Previous pins are removed first, so pressing again replaces the marks and restarts the
        /// 60 s timer instead of stacking them. Distance is measured in 3D from the player to each
        /// fish. Each pin carries the fish's localized item name, or 'Fish' when the item is
        /// unknown. Only pins the map actually returned are counted and tracked.
        /// </summary>
        private static string FishSense()
        {
            var p = Player.m_localPlayer;
            if (p == null || Minimap.instance == null) return "Not in game.";
            ClearSense();
            int n = 0;
            foreach (var inst in Fish.Instances)
            {
                var f = (Fish)inst;
                if (f == null || Vector3.Distance(f.transform.position, p.transform.position) > SenseRange.Value) continue;
                string name = ItemOf(f) != null && ItemOf(f).m_itemData != null ? Localization.instance.Localize(ItemOf(f).m_itemData.m_shared.m_name) : "Fish";
                var pin = Minimap.instance.AddPin(f.transform.position, Minimap.PinType.Icon3, name, false, false, 0L, default(Splatform.PlatformUserID));
                if (pin != null) { s_sensePins.Add(pin); n++; }
            }
            s_senseUntil = Time.time + 60f;
            return n > 0 ? n + " fish marked on the map for a minute." : "No fish within " + Mathf.RoundToInt(SenseRange.Value) + " m.";
        }

        /// <summary>
        /// Pins are taken off the map only while the map exists, but the list is cleared either
        /// way, so no stale pin stays tracked.
        /// </summary>
        private static void ClearSense()
        {
            if (Minimap.instance != null)
                foreach (var pin in s_sensePins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            s_sensePins.Clear();
        }

        /// <summary>
        /// Runs every frame, and the count test keeps it from clearing an empty list.
        /// </summary>
        private void Update()
        {
            if (s_sensePins.Count > 0 && Time.time > s_senseUntil) ClearSense();
        }

        private void OnGUI() => Minigame.OnGUI();

        //-- float and pickup perks ----------------------------------------------------------

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Runs after the float is set up, and only for the local player's float. The stamina
            /// factors multiply: with the minigame factor and a 0.30 line saving, the hold cost
            /// becomes that factor times 0.7. The minigame factor applies even when the professions
            /// API is inactive; the perks below do not.
            /// </summary>
            [HarmonyPatch(typeof(FishingFloat), "Setup")]
            [HarmonyPostfix]
            private static void Setup(FishingFloat __instance, Character owner)
            {
                try
                {
                    if (owner == null || owner != Player.m_localPlayer) return;
                    if (Minigame.Active)
                    {
                        __instance.m_hookedStaminaPerSec *= Minigame.HoldStaminaFactor;
                        __instance.m_hookedStaminaPerSecMaxSkill *= Minigame.HoldStaminaFactor;
                    }
                    if (!DraravoProfessions.Api.Active) return;
                    int lvl = Level();
                    if (lvl >= LineLevel.Value)
                    {
                        // Clamp01 keeps the multiplier between 0 and 1, so a saving above 1 makes
                        // reeling free rather than negative.
                        float mul = 1f - Mathf.Clamp01(LineSaving.Value);
                        __instance.m_pullStaminaUse *= mul;
                        __instance.m_hookedStaminaPerSec *= mul;
                        __instance.m_hookedStaminaPerSecMaxSkill *= mul;
                    }
                    if (lvl >= BoatLevel.Value)
                    {
                        // A negative bonus counts as 0, and the default 0.50 gives 1.5 times the
                        // max distance, break distance and range.
                        float mul = 1f + Mathf.Max(0f, BoatBonus.Value);
                        __instance.m_maxDistance *= mul;
                        __instance.m_breakDistance *= mul;
                        __instance.m_range *= mul;
                    }
                }
                catch (Exception ex) { Instance.Logger.LogWarning("float setup: " + ex.Message); }
            }

            /// <summary>
            /// __state tells the postfix whether this pickup qualifies for a double catch. It
            /// starts false and is set true only at the very end, so an early return or a swallowed
            /// exception leaves it false.
            /// </summary>
            [HarmonyPatch(typeof(Fish), "Pickup")]
            [HarmonyPrefix]
            private static void Pickup_Pre(Fish __instance, Humanoid character, ref bool __state)
            {
                __state = false;
                try
                {
                    // a full inventory fails the pickup and the game retries: count the catch only when it can be taken
                    if (character == null || character != Player.m_localPlayer || ItemOf(__instance) == null || !character.GetInventory().CanAddItem(ItemOf(__instance).m_itemData)) return;
                    if (Minigame.Active)
                    {
                        bool perfect = Minigame.ConsumePerfect(character as Player);
                        var md = ItemOf(__instance).m_itemData;
                        string iname = md != null && md.m_shared != null ? Localization.instance.Localize(md.m_shared.m_name) : "fish";
                        // These quality edits are made on the fish's item data before the original
                        // pickup runs.
                        if (md != null && md.m_shared != null)
                        {
                            // the run's biggest fish bumps a star, 2+ pulls on red cost one
                            if (Minigame.LastLunker && md.m_quality < md.m_shared.m_maxQuality) md.m_quality++;
                            // The lunker and perfect bumps both stop at the item's max quality, so
                            // a fish one below max gains only one star from the two together.
                            if (perfect)
                            {
                                if (md.m_quality < md.m_shared.m_maxQuality) md.m_quality++;
                                DraravoProfessions.Api.Note("Perfect catch! The " + iname + " is a size bigger.");
                            }
                            else if (Minigame.LastCracks >= 2)
                            {
                                // A sloppy catch never takes quality below 1; at quality 1 only
                                // the note is shown.
                                if (md.m_quality > 1) { md.m_quality--; DraravoProfessions.Api.Note("Sloppy catch - you pulled on red " + Minigame.LastCracks + " times. The " + iname + " lost a star."); }
                                else DraravoProfessions.Api.Note("Sloppy catch - you pulled on red " + Minigame.LastCracks + " times. Hold on red next time.");
                            }
                            else if (Minigame.LastCracks == 1)
                                DraravoProfessions.Api.Note("Clean catch - one slip, the " + iname + " keeps its size.");
                            // The log records the quality after these minigame changes but before
                            // the Big catch roll below.
                            FishLog.Record(character as Player, iname, md.m_quality, perfect);
                            // the fishing skill rises on landed fish, bigger ones more
                            if (character as Player != null) (character as Player).RaiseSkill(Skills.SkillType.Fishing, 1f + Mathf.Max(0, md.m_quality - 1));
                        }
                    }
                    // Everything after this needs the professions API. Without it __state stays
                    // false and the postfix adds nothing.
                    if (!DraravoProfessions.Api.Active) return;
                    int lvl = Level();
                    var it = ItemOf(__instance).m_itemData;
                    // Big catch needs the level, room below max quality and a roll under
                    // BigChance, so the default 0.25 succeeds on about one qualifying pickup in
                    // four.
                    if (lvl >= BigLevel.Value && it != null && it.m_shared != null && it.m_quality < it.m_shared.m_maxQuality && UnityEngine.Random.value < BigChance.Value)
                    {
                        it.m_quality++;
                        DraravoProfessions.Api.Note("Big catch!");
                    }
                    __state = true;
                }
                catch { }
            }

            /// <summary>
            /// Acts only when the original pickup succeeded and the prefix set __state. The master
            /// chance replaces the double-catch chance instead of adding to it: with the defaults,
            /// level 40 uses 0.25 and level 100 uses 0.50.
            /// </summary>
            [HarmonyPatch(typeof(Fish), "Pickup")]
            [HarmonyPostfix]
            private static void Pickup_Post(Fish __instance, Humanoid character, bool __result, bool __state)
            {
                try
                {
                    if (!__result || !__state || ItemOf(__instance) == null || ItemOf(__instance).m_itemData == null) return;
                    int lvl = Level();
                    float ch = lvl >= MasterLevel.Value ? MasterDoubleChance.Value : lvl >= DoubleLevel.Value ? DoubleChance.Value : 0f;
                    if (ch <= 0f || UnityEngine.Random.value >= ch) return;
                    // The clone is forced to a stack of one, so the bonus is a single fish
                    // whatever stack was picked up. If the inventory refuses it, no note is shown
                    // and nothing else happens.
                    var one = ItemOf(__instance).m_itemData.Clone();
                    one.m_stack = 1;
                    if (character.GetInventory().AddItem(one)) DraravoProfessions.Api.Note("Double catch: a second " + Localization.instance.Localize(one.m_shared.m_name) + ".");
                }
                catch (Exception ex) { Instance.Logger.LogWarning("double catch: " + ex.Message); }
            }
        }
    }
}
