/*
 * Runs a phase-based fishing fight for the local player's hooked fish, used only when ModeSetting
 * selects Mode.Draravo. A Harmony postfix on FishingFloat.FixedUpdate calls Step each physics tick
 * for the local player's own float. Step keeps all fight state in static fields, moves the fish
 * through Rest, Tense and Run phases, overrides the float's pull stamina and line speed, and
 * builds fray into cracks until Snap ends the fight. OnGUI reads the same static state to draw the
 * fight panel, or draws the fish finder when nothing is hooked. ConsumePerfect reports and clears
 * the result of a won fight, and a prefix on Fish.Escape stops hooked fish from escaping except
 * while DriveEscape is writing the escape time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using DraravoProfessions;

namespace WeldaVex
{
    // Optionally replaces Hooked's fight with a reel-it-in fight: the fish rests, gets tense, then runs, then rests again. While it rests the line comes in
    // as you pull; while it runs, pulling frays the line and every full fray is a crack. Enough cracks and the line snaps and the fish is lost. Cracks heal
    // after a while without pulling on red. Angler level lengthens the warning before a run and names the fight style on the panel. There are five fight
    // styles: Calm, Darter, Erratic, Long and Sinker. With a rod in hand and nothing hooked, a fish finder lists the fish nearby and the bait each one takes.
    internal static class Minigame
    {
        /// <summary>
        /// Only Mode.Draravo turns this class on (see Active); any other value leaves every patch
        /// and GUI path returning early.
        /// </summary>
        internal enum Mode { Hooked, Draravo }
        /// <summary>
        /// Fight style, chosen per fish by KindOf. StartPhase uses it to stretch or shorten phases,
        /// and KindName gives its panel label.
        /// </summary>
        private enum Kind { Calm, Darter, Erratic, Long, Sinker }
        /// <summary>
        /// Normal cycle is Rest (green, line comes in), then Tense (short warning), then Run (red,
        /// pulling frays), then Rest again. A fake-out sends Tense back to Rest.
        /// </summary>
        private enum Phase { Rest, Tense, Run }

        /// <summary>
        /// Null until Bind runs, in which case Active is false and nothing here acts.
        /// </summary>
        internal static ConfigEntry<Mode> ModeSetting;
        /// <summary>
        /// Each Easy/Hard pair is interpolated by s_diff, where 0 is the easiest fish and 1 the
        /// hardest, in StartPhase and Step.
        /// </summary>
        private static ConfigEntry<float> s_restEasy, s_restHard, s_runEasy, s_runHard, s_frayEasy, s_frayHard, s_forceForMax, s_perfectXp, s_pullStamina, s_holdStamina;
        private static ConfigEntry<int> s_cracksEasy, s_cracksHard;
        private static ConfigEntry<bool> s_showBar, s_loseOnEmpty;
        private static ConfigEntry<float> s_finderRange;
        private static ConfigEntry<int> s_finderLevel;
        private static ConfigEntry<float> s_lunkerChance, s_freshCatch, s_escapeXp, s_healSeconds, s_scale;

        /// <summary>
        /// Per-fight state, all cleared by Reset. s_float and s_fish identify the current fight,
        /// and Step starts a new one whenever either changes.
        /// </summary>
        private static FishingFloat s_float;
        private static Fish s_fish;
        private static Kind s_kind;
        private static Phase s_phase;
        /// <summary>
        /// s_phaseUntil is the Time.time at which the current phase ends. s_fray is progress from 0
        /// to 1 toward the next crack. s_startLine is the line length at hook time and counts as an
        /// empty CATCH bar. s_diff is difficulty from 0 to 1.
        /// </summary>
        private static float s_phaseUntil, s_fray, s_startLine, s_diff;
        private static int s_cracks, s_maxCracks, s_runDir, s_runsDone, s_runsTotal;
        /// <summary>
        /// s_exhausted means stamina was topped up this tick, so pulling is blocked. s_perfect
        /// stays true until any pull during a run. s_fakeNext makes the next Tense fall back to
        /// Rest. s_tired is set once s_runsDone reaches s_runsTotal.
        /// </summary>
        private static bool s_reeling, s_exhausted, s_perfect, s_fakeNext, s_lunker, s_tired;
        /// <summary>
        /// s_cleanSince is the time of the last pull on red or the last heal. Crack healing counts
        /// from it.
        /// </summary>
        private static float s_hookedAt, s_cleanSince;
        /// <summary>
        /// Display-only values. s_fishPos is the icon offset from -1 to 1. s_lineShown is the
        /// smoothed caught fraction. s_flash is positive after a crack (red tint) and negative
        /// after a heal (green tint), and decays toward zero.
        /// </summary>
        private static float s_fishPos, s_lineShown, s_flash;
        /// <summary>
        /// The float's own pull stamina and line speeds, captured when a fight starts. While they
        /// are -1, Step leaves those float fields untouched.
        /// </summary>
        private static float s_basePull = -1f, s_basePullSpeed = -1f, s_basePullSpeedMax = -1f;

        /// <summary>
        /// Built once by Art. A non-null s_white marks that Art has already run.
        /// </summary>
        private static Texture2D s_white, s_round, s_roundSmall, s_circle, s_glow;
        private static Font s_font;
        /// <summary>
        /// Flag so the font search runs only once, even when it finds nothing.
        /// </summary>
        private static bool s_fontLooked;
        /// <summary>
        /// Same once-only flag for the wood sprite search.
        /// </summary>
        private static bool s_woodLooked;
        private static Sprite s_wood;
        private static AudioSource s_audio;

        /// <summary>
        /// Clamped to 0..1, and 1 when Bind has not run yet.
        /// </summary>
        internal static float HoldStaminaFactor => s_holdStamina == null ? 1f : Mathf.Clamp01(s_holdStamina.Value);

        internal static bool Active => ModeSetting != null && ModeSetting.Value == Mode.Draravo;

        /// <summary>
        /// Registers every setting under the "Minigame" section. Step and OnGUI read these entries
        /// without null checks, so this must run before a fight starts.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            ModeSetting = cfg.Bind("Minigame", "Mode", Mode.Hooked, "Hooked: Torren's bobber-bar minigame (with the Angler tuning). Draravo: this mod's reel-on-green / hold-on-red fight (Hooked's fight is skipped).");
            s_restEasy = cfg.Bind("Minigame", "RestSecondsEasy", 4f, "Draravo mode: how long the easiest fish rests (green) between runs.");
            s_restHard = cfg.Bind("Minigame", "RestSecondsHard", 1.6f, "Draravo mode: how long the hardest fish rests (green) between runs.");
            s_runEasy = cfg.Bind("Minigame", "RunSecondsEasy", 1.2f, "Draravo mode: how long the easiest fish runs (red).");
            s_runHard = cfg.Bind("Minigame", "RunSecondsHard", 3f, "Draravo mode: how long the hardest fish runs (red).");
            s_cracksEasy = cfg.Bind("Minigame", "LineCracksEasy", 5, "Draravo mode: mistakes (pulling on red) the line takes from the easiest fish before it snaps.");
            s_cracksHard = cfg.Bind("Minigame", "LineCracksHard", 3, "Draravo mode: mistakes the line takes from the hardest fish before it snaps.");
            s_frayEasy = cfg.Bind("Minigame", "FraySecondsEasy", 1.6f, "Draravo mode: seconds of pulling on red that make one crack, easiest fish.");
            s_frayHard = cfg.Bind("Minigame", "FraySecondsHard", 0.7f, "Draravo mode: seconds of pulling on red that make one crack, hardest fish.");
            s_forceForMax = cfg.Bind("Minigame", "HookForceForHardest", 8f, "Draravo mode: a fish with this hook force (or more) counts as the hardest; fish size adds on top.");
            s_perfectXp = cfg.Bind("Minigame", "PerfectCatchXp", 2f, "Draravo mode: extra Fishing skill experience for a perfect catch (never pulled on red). 0 = off.");
            s_pullStamina = cfg.Bind("Minigame", "PullStaminaFactor", 0.4f, "Draravo mode: pulling costs this fraction of the game's stamina cost on the easiest fish (x0.75) up to 2.5x that on the hardest: big and late-biome fish need real stamina food.");
            s_holdStamina = cfg.Bind("Minigame", "HoldStaminaFactor", 0f, "Draravo mode: holding a hooked fish drains this fraction of the game's stamina cost per second.");
            s_loseOnEmpty = cfg.Bind("Minigame", "LoseFishOnEmptyStamina", false, "Draravo mode: the game's rule that an empty stamina bar loses the fish. Off: you keep the fish and simply cannot pull until stamina returns.");
            s_showBar = cfg.Bind("Minigame", "ShowGauge", true, "Draravo mode: draw the gauge.");
            s_scale = cfg.Bind("Minigame", "GaugeScale", 0.72f, "Draravo mode: size of the fight panel (1 = the original, 0.72 = compact).");
            s_lunkerChance = cfg.Bind("Minigame", "BigOneChanceNightRain", 0.25f, "Draravo mode: at night or in rain, chance the fish that bites is one size bigger (\"A big one!\"). 0 = off.");
            s_freshCatch = cfg.Bind("Minigame", "FreshCatchStamina", 0.5f, "Draravo mode: a perfect catch restores this fraction of your stamina (fresh catch). 0 = off.");
            s_escapeXp = cfg.Bind("Minigame", "EscapeXpPerSecond", 0.15f, "Draravo mode: Fishing skill experience per second fought when the fish gets away (so a lost fish is not a wasted fight). 0 = off.");
            s_healSeconds = cfg.Bind("Minigame", "LineHealSeconds", 6f, "Draravo mode: a crack heals after this many seconds without pulling on red (Anglers: half the time). 0 = never.");
            s_finderLevel = cfg.Bind("Minigame", "FishFinderLevel", 10, "Fish finder: from this Angler level, holding a rod with nothing cast lists the fish nearby and the bait each one takes. -1 = off.");
            s_finderRange = cfg.Bind("Minigame", "FishFinderRange", 15f, "Fish finder: range in metres.");
        }

        /// <summary>
        /// Clears all per-fight state and stops a looping creak. s_perfect goes back to true, and
        /// the base pull values go back to -1 so Step writes nothing to the float until a new fight
        /// captures them again.
        /// </summary>
        private static void Reset()
        {
            Sound("stop"); s_float = null; s_fish = null; s_phase = Phase.Rest; s_phaseUntil = 0; s_fray = 0; s_cracks = 0; s_runDir = 0; s_runsDone = s_runsTotal = 0; s_lunker = s_tired = false; s_hookedAt = s_cleanSince = 0;
            s_fakeNext = s_exhausted = s_reeling = false; s_perfect = true; s_basePullSpeedMax = s_basePullSpeed = s_basePull = -1; s_flash = s_lineShown = s_fishPos = 0;
        }

        private static Kind KindOf(Fish fish)
        {
            // Strips the instance suffix so a spawned fish matches its prefab name. A null fish
            // gives an empty name and falls through to the force-based choice below.
            string n = fish != null ? fish.name.Replace("(Clone)", "").Trim() : "";
            switch (n)
            {
                // Known prefab names get a fixed style. Any other name is classified by hook force
                // instead.
                case "Fish1": return Kind.Calm;
                case "Fish2": return Kind.Darter;
                case "Fish3": return Kind.Long;
                case "Fish4_cave": return Kind.Erratic;
                case "Fish5": return Kind.Erratic;
                case "Fish6": return Kind.Calm;
                case "Fish7": return Kind.Long;
                case "Fish8": return Kind.Sinker;
                case "Fish9": return Kind.Darter;
                case "Fish10": return Kind.Calm;
                case "Fish11": return Kind.Long;
                case "Fish12": return Kind.Sinker;
            }
            // Hook force as a fraction of HookForceForHardest, clamped to 0..1. The divisor is at
            // least 0.1, so a zero setting never divides by zero. Example: force 3 with the
            // default 8 gives 0.375, which is Darter. A force of 6 or more gives Long. Sinker is
            // reached only by name.
            float f = Mathf.Clamp01((fish != null ? fish.m_hookForce : 1f) / Mathf.Max(0.1f, s_forceForMax.Value));
            if (f < 0.25f) return Kind.Calm;
            if (f < 0.5f) return Kind.Darter;
            if (f < 0.75f) return Kind.Erratic;
            return Kind.Long;
        }

        private static float DifficultyOf(Fish fish)
        {
            // Difficulty is 0.75 times the force fraction plus 0.12 per quality step above 1,
            // clamped to 0..1. Example: force 4 of 8 gives 0.375, and quality 3 adds 0.24, for
            // 0.615. If the item lookup throws, quality stays 1.
            float f = Mathf.Clamp01((fish != null ? fish.m_hookForce : 1f) / Mathf.Max(0.1f, s_forceForMax.Value));
            float q = 1f;
            try { ItemDrop item = Plugin.ItemOf(fish); q = item != null && item.m_itemData != null ? Mathf.Clamp(item.m_itemData.m_quality, 1, 5) : 1f; } catch { }
            return Mathf.Clamp01(f * 0.75f + (q - 1f) * 0.12f);
        }

        private static string KindName(Kind k)
        {
            switch (k)
            {
                case Kind.Calm: return "Calm: long rests, short runs";
                case Kind.Darter: return "Darter: quick runs and fake-outs";
                case Kind.Erratic: return "Erratic: runs without much warning";
                case Kind.Long: return "Long runs: hold steady, it will tire";
                default: return "Sinker: dives hard, hold until it stops";
            }
        }

        /// <summary>
        /// A pull counts only while the owner holds block and has stamina. Step also requires not
        /// being exhausted.
        /// </summary>
        private static bool Reeling(Character owner)
        {
            return owner != null && owner.IsBlocking() && owner.HaveStamina();
        }

        /// <summary>
        /// Sets the phase and its end time. lv is the Angler level, already 0 below SteadyLevel.
        /// Speed and thrash come from the plugin's curves and are clamped so neither reaches zero.
        /// </summary>
        private static void StartPhase(Phase p, float lv)
        {
            float speed = Mathf.Clamp(Plugin.Curve(Plugin.SpeedCurve.Value, lv, 1f), 0.1f, 2f);
            float thrash = Mathf.Clamp(Plugin.Curve(Plugin.ThrashCurve.Value, lv, 1f), 0.05f, 2f);
            s_phase = p;
            switch (p)
            {
                case Phase.Rest:
                    {
                        // Rest length is the Easy-to-Hard rest value divided by thrash (at least
                        // 0.2). Example with defaults, diff 0.5 and thrash 1: 2.8 s, and 3.64 s
                        // for a Calm fish. Erratic fish scale it randomly by 0.4 to 1.3.
                        float d = Mathf.Lerp(s_restEasy.Value, s_restHard.Value, s_diff) / Mathf.Max(0.2f, thrash);
                        if (s_kind == Kind.Calm) d *= 1.3f;
                        if (s_kind == Kind.Erratic) d *= UnityEngine.Random.Range(0.4f, 1.3f);
                        s_phaseUntil = Time.time + d;
                        // For Darters, or any fish harder than 0.6, about 30% of rests are
                        // followed by a fake-out warning that returns to Rest instead of running.
                        s_fakeNext = (s_kind == Kind.Darter || s_diff > 0.6f) && UnityEngine.Random.value < 0.3f;
                        break;
                    }
                case Phase.Tense:
                    {
                        // From the sense level the warning before a run lasts longer; erratic fish give the shortest one.
                        float t = lv >= Plugin.SenseLevel.Value ? 0.9f : (s_kind == Kind.Erratic ? 0.3f : 0.5f);
                        s_phaseUntil = Time.time + t;
                        break;
                    }
                default:
                    {
                        // Run length is the Easy-to-Hard run value times speed (at least 0.3).
                        // Example with diff 0.5 and speed 1: 2.1 s, which becomes 2.73 s for Long
                        // and 1.47 s for Darter.
                        float d = Mathf.Lerp(s_runEasy.Value, s_runHard.Value, s_diff) * Mathf.Max(0.3f, speed);
                        if (s_kind == Kind.Long) d *= 1.3f;
                        if (s_kind == Kind.Darter) d *= 0.7f;
                        s_phaseUntil = Time.time + d;
                        // Sinkers run straight (direction 0, so the icon stays centred). Other
                        // fish pick left or right at random for the icon drift and the arrow.
                        s_runDir = s_kind == Kind.Sinker ? 0 : (UnityEngine.Random.value < 0.5f ? -1 : 1);
                        // The run length is also pushed into the fish's own escape timer.
                        DriveEscape(s_fish, d);
                        break;
                    }
            }
        }

        // Set while this class itself writes the fish's escape time, so the Escape prefix lets that call through.
        private static bool s_ourEscape;

        /// <summary>
        /// Writes seconds into the fish's private m_escapeTime and into its ZDO escape value,
        /// claiming network ownership first when not owner. While s_ourEscape is set, the Escape
        /// prefix lets calls through. The finally block clears it even when an exception is
        /// swallowed.
        /// </summary>
        private static void DriveEscape(Fish fish, float seconds)
        {
            try
            {
                if (fish == null) return;
                ZNetView nv = Traverse.Create(fish).Field("m_nview").GetValue<ZNetView>();
                // A missing or invalid net view means nothing is written.
                if (nv == null || !nv.IsValid()) return;
                if (!nv.IsOwner()) nv.ClaimOwnership();
                s_ourEscape = true;
                Traverse.Create(fish).Field("m_escapeTime").SetValue(seconds);
                nv.GetZDO().Set(ZDOVars.s_escape, seconds);
            }
            catch { }
            finally { s_ourEscape = false; }
        }

        /// <summary>
        /// Searches loaded sprites once for a wood panel by name. s_woodLooked stops repeat
        /// searches even when nothing matched, and OnGUI then falls back to a flat rounded panel.
        /// </summary>
        private static Sprite WoodPanel()
        {
            if (!s_woodLooked)
            {
                s_woodLooked = true;
                try
                {
                    foreach (Sprite sp in Resources.FindObjectsOfTypeAll<Sprite>())
                    {
                        if (sp != null && sp.texture != null && (sp.name == "woodpanel_512x512" || sp.name == "woodpanel" || sp.name.StartsWith("woodpanel_", StringComparison.OrdinalIgnoreCase)))
                        {
                            s_wood = sp;
                            break;
                        }
                    }
                    Plugin.Log("fight panel art: " + (s_wood != null ? s_wood.name : "fallback"));
                }
                catch { }
            }
            return s_wood;
        }

        /// <summary>
        /// Draws only the sprite's region of its atlas. The pixel textureRect divided by the
        /// texture size gives normalized UVs: a 512-wide region at x 512 in a 1024 atlas gives u
        /// 0.5 and width 0.5. Leaves GUI.color set, and callers restore it.
        /// </summary>
        private static void DrawSprite(Rect r, Sprite sp, Color c)
        {
            Rect tr = sp.textureRect;
            Rect uv = new Rect(tr.x / sp.texture.width, tr.y / sp.texture.height, tr.width / sp.texture.width, tr.height / sp.texture.height);
            GUI.color = c;
            GUI.DrawTextureWithTexCoords(r, sp.texture, uv);
        }

        /// <summary>
        /// One physics tick of the fight. The order is: detect a new fight, advance the phase, set
        /// the pull cost, guard stamina, set line speed, apply fray or heal, then update the
        /// display values.
        /// </summary>
        internal static void Step(FishingFloat ff, Character owner, float dt)
        {
            if (!Active || ff == null) { return; }
            Fish fish = ff.GetCatch();
            // No catch on this float: clear the state only if this was our float. Any other float
            // leaves the current fight alone.
            if (fish == null)
            {
                if (s_float == ff) Reset();
                return;
            }

            // Levels below SteadyLevel count as 0, so the level curves, SenseLevel and faster
            // healing give nothing until then.
            float lv = Plugin.Level();
            if (lv < Plugin.SteadyLevel.Value)
            {
                lv = 0;
            }

            // A new float or a new fish starts a fresh fight.
            if (s_float != ff || s_fish != fish)
            {
                Reset();
                s_float = ff; s_fish = fish;
                s_kind = KindOf(fish); s_diff = DifficultyOf(fish);
                // Allowed cracks run from LineCracksEasy to LineCracksHard. With defaults 5 and 3,
                // a diff of 0.5 gives 4.
                s_maxCracks = Mathf.RoundToInt(Mathf.Lerp(s_cracksEasy.Value, s_cracksHard.Value, s_diff));
                // Line length at hook time, at least 1, so OnGUI never divides by less than 1.
                s_startLine = Mathf.Max(1, Traverse.Create(ff).Field("m_lineLength").GetValue<float>());
                // The float's own values are captured before Step starts overriding them each
                // tick, so every later tick scales from the originals.
                s_basePull = ff.m_pullStaminaUse; s_basePullSpeed = ff.m_pullLineSpeed; s_basePullSpeedMax = ff.m_pullLineSpeedMaxSkill;
                // Runs before the fish tires are 1 + round(diff × 3), so 1 to 4. For diff 0.5,
                // RoundToInt(1.5) is 2, giving 3 runs.
                s_runsTotal = 1 + Mathf.RoundToInt(s_diff * 3f); s_hookedAt = Time.time; s_cleanSince = Time.time;
                // The "big one!": a bite at night or in the rain, rolled once per fish.
                try { s_lunker = s_lunkerChance.Value > 0f && (EnvMan.IsNight() || EnvMan.IsWet()) && UnityEngine.Random.value < s_lunkerChance.Value; } catch { s_lunker = false; }
                // Announced once, at the start of the fight.
                if (s_lunker && owner != null) owner.Message(MessageHud.MessageType.Center, "A big one!");
                StartPhase(Phase.Rest, lv);
                s_phaseUntil += 1f; // a beat of calm once the fish is on
                Sound("hook");
            }

            // Each expired phase moves to the next one. At most one transition happens per tick.
            if (Time.time >= s_phaseUntil)
            {
                if (s_phase == Phase.Rest)
                {
                    // A tired fish stays in Rest, and its end is pushed 60 s ahead each time it
                    // expires.
                    if (s_tired) s_phaseUntil = Time.time + 60f; else StartPhase(Phase.Tense, lv);
                }
                else if (s_phase == Phase.Tense)
                {
                    // Fake-out: back to Rest for a random 0.8–1.6 s instead of the normal rest.
                    // StartPhase rolls s_fakeNext again, so fake-outs can follow one another.
                    if (s_fakeNext) { s_fakeNext = false; StartPhase(Phase.Rest, lv); s_phaseUntil = Time.time + UnityEngine.Random.Range(0.8f, 1.6f); }
                    else StartPhase(Phase.Run, lv);
                }
                else
                {
                    // Each finished run counts, and reaching s_runsTotal tires the fish for the
                    // rest of the fight.
                    s_runsDone++;
                    if (s_runsDone >= s_runsTotal) s_tired = true;
                    StartPhase(Phase.Rest, lv);
                }
            }
            bool running = s_phase == Phase.Run;
            if (!running && s_phase == Phase.Tense && s_tired) { StartPhase(Phase.Rest, lv); } // it has used itself up: nothing left to read
            // Example: a base cost of 10, the default factor 0.4 and diff 0.5 give 10 × 0.4 ×
            // 1.625 = 6.5 per pull.
            if (s_basePull > 0f) { ff.m_pullStaminaUse = s_basePull * Mathf.Clamp01(s_pullStamina.Value) * Mathf.Lerp(0.75f, 2.5f, s_diff); } // reeling costs stamina: big and late-biome fish need real food

            // Out of stamina: unless the game's rule is wanted, keep the bar at the 1.5 threshold so the fish stays on, and pulling stops.
            s_exhausted = false;
            if (!s_loseOnEmpty.Value && owner != null)
            {
                // Current stamina in points, from percentage times maximum.
                float stam = owner.GetStaminaPercentage() * owner.GetMaxStamina();
                if (stam < 1.5f) { owner.AddStamina(1.5f - stam); s_exhausted = true; }
            }
            // On red the line barely comes in.
            if (s_basePullSpeed > 0f) { float m = running ? 0.05f : 1f; ff.m_pullLineSpeed = s_basePullSpeed * m; ff.m_pullLineSpeedMaxSkill = s_basePullSpeedMax * m; }
            // Drives the fray, the creak sound and the panel hint for this tick.
            s_reeling = Reeling(owner) && !s_exhausted;

            // The fray: only pulling on red hurts. Otherwise the fray eases and, after a clean while, a crack heals.
            if (running && s_reeling)
            {
                s_perfect = false; s_cleanSince = Time.time;
                // Seconds of red pulling per crack run from FraySecondsEasy to FraySecondsHard.
                // With diff 0.5 this is 1.15 s, so the fray adds dt/1.15 each tick.
                float span = Mathf.Lerp(s_frayEasy.Value, s_frayHard.Value, s_diff);
                s_fray += dt / Mathf.Max(0.2f, span);
                Sound("creak");
                if (s_fray >= 1f)
                {
                    s_fray = 0f; s_cracks++; s_flash = 1f;
                    Sound("crack");
                    // Snap ends the fight and resets the state. The return skips the rest of this
                    // tick.
                    if (s_cracks >= s_maxCracks) { Snap(ff, fish, owner); return; }
                }
            }
            else
            {
                // Away from red pulling, the fray drains at 0.5 per second, so a half-full segment
                // empties in one second.
                s_fray = Mathf.Max(0, s_fray - dt * 0.5f);
                // Heal time halves from SteadyLevel: the default 6 s becomes 3 s. A setting of 0
                // or less never heals.
                float healSeconds = s_healSeconds.Value * (lv >= Plugin.SteadyLevel.Value ? 0.5f : 1f);
                // Each heal restarts the clock, so at most one crack heals per interval.
                if (s_cracks > 0 && healSeconds > 0 && Time.time - s_cleanSince >= healSeconds) { s_cracks--; s_cleanSince = Time.time; s_flash = -0.6f; Sound("heal"); }
            }
            // Letting go during a run stops the looping creak.
            if (running && !s_reeling) Sound("stop");

            // Icon target: during a run it is ±0.8 by direction, or 0 for Sinkers. During Tense it
            // holds where it is. During Rest it drifts back to the centre. It moves 1.4 units per
            // second while running and 0.8 otherwise.
            float target = running ? (s_runDir == 0 ? 0f : s_runDir * 0.8f) : (s_phase == Phase.Tense ? s_fishPos : 0f);
            float speed = (running ? 1.4f : 0.8f) * dt;
            s_fishPos = Mathf.MoveTowards(s_fishPos, target, speed);
            // The flash decays toward zero at 2 per second from either side. A crack flash of 1
            // fades in 0.5 s, and a heal flash of -0.6 in 0.3 s.
            s_flash = s_flash > 0 ? Mathf.Max(0, s_flash - dt * 2f) : Mathf.Min(0, s_flash + dt * 2f);
            // Recomputed each tick. It stays true only while no red pull has happened and
            // PerfectCatchXp is above 0.
            PerfectPending = s_perfect && s_perfectXp.Value > 0;
        }

        /// <summary>
        /// Ends a lost fight: shows the line-broke message, gives optional consolation XP, unhooks
        /// the fish, plays the float's line-break effect and destroys its network object. An
        /// exception is logged, and the reset after it still runs.
        /// </summary>
        private static void Snap(FishingFloat ff, Fish fish, Character owner)
        {
            try
            {
                if (owner != null)
                {
                    owner.Message(MessageHud.MessageType.Center, "$msg_fishing_linebroke");
                    Player pl = owner as Player;
                    float fought = Time.time - s_hookedAt;
                    if (pl != null && s_escapeXp.Value > 0 && fought > 1f)
                    {
                        // XP is EscapeXpPerSecond times the seconds fought, capped at 40 s, so the
                        // default 0.15 gives at most 6. Fights of one second or less give none.
                        pl.RaiseSkill(Skills.SkillType.Fishing, s_escapeXp.Value * Mathf.Min(fought, 40f));
                        Api.Note("It got away, but you learned from the fight.");
                    }
                }
                fish.OnHooked(null);
                Traverse t = Traverse.Create(ff);
                EffectList list = t.Field("m_lineBreakEffect").GetValue<EffectList>();
                if (list != null) list.Create(ff.transform.position, ff.transform.rotation, null, 1f);
                ZNetView nv = t.Field("m_nview").GetValue<ZNetView>();
                if (nv != null && nv.IsValid()) nv.Destroy();
            }
            catch (Exception e) { Plugin.Warn("minigame snap: " + e.Message); }
            PerfectPending = false;
            Reset();
        }

        /// <summary>
        /// Written by Step each tick. Cleared by Snap and by ConsumePerfect.
        /// </summary>
        internal static bool PerfectPending;
        internal static int LastCracks;      // the fight just won: mistakes taken, zero if perfect
        internal static bool LastLunker;     // the fight just won: a "big one!" bite at night or in the rain

        /// <summary>
        /// Reads and clears the current fight's result. LastCracks and LastLunker are copied before
        /// Reset zeroes them. A perfect catch, counted only while Active, grants PerfectCatchXp and
        /// restores FreshCatchStamina times maximum stamina: 0.5 of 100 gives 50. Returns whether
        /// the catch was perfect.
        /// </summary>
        internal static bool ConsumePerfect(Player p)
        {
            bool v = PerfectPending && Active;
            PerfectPending = false;
            LastCracks = s_cracks;
            LastLunker = s_lunker;
            if (v && p != null)
            {
                try
                {
                    if (s_perfectXp.Value > 0f) p.RaiseSkill(Skills.SkillType.Fishing, s_perfectXp.Value);
                    if (s_freshCatch.Value > 0f) p.AddStamina(p.GetMaxStamina() * Mathf.Clamp01(s_freshCatch.Value));
                }
                catch { }
            }
            Reset();
            return v;
        }

        // Sounds: the game files. Optional: anything missing is skipped silently.
        private static AudioClip FindClip(params string[] names)
        {
            try
            {
                AudioClip[] all = Resources.FindObjectsOfTypeAll<AudioClip>();
                foreach (string want in names)
                    foreach (var c in all)
                        if (c != null && c.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) return c;
            }
            catch { }
            return null;
        }

        private static AudioClip s_creak, s_crack, s_hookClip, s_healClip;
        private static bool s_clipsLooked;

        /// <summary>
        /// Plays a named cue on one shared 2D AudioSource. Clips are looked up on the first call.
        /// The source is created on first use and kept across scene loads. Unknown names and
        /// missing clips do nothing.
        /// </summary>
        private static void Sound(string what)
        {
            try
            {
                if (!s_clipsLooked)
                {
                    s_clipsLooked = true;
                    s_creak = FindClip("rope_creak", "creak", "wood_creak", "sfx_rope");
                    s_crack = FindClip("wood_break", "crack", "wood_hit", "sfx_build_destroyed_wood");
                    s_hookClip = FindClip("fishing_hook", "fishingfloat_hooked", "sfx_fishing", "splash");
                    s_healClip = FindClip("Pickup_Wood", "pickup_wood", "sfx_pickup", "gui_inventory");
                    Plugin.Log("fight sounds: creak=" + (s_creak ? s_creak.name : "-") + " crack=" + (s_crack ? s_crack.name : "-") +
                               " hook=" + (s_hookClip ? s_hookClip.name : "-") + " heal=" + (s_healClip ? s_healClip.name : "-"));
                }
                if (s_audio == null)
                {
                    GameObject go = new GameObject("WeldaVexAudio");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    s_audio = go.AddComponent<AudioSource>();
                    s_audio.spatialBlend = 0f;
                    s_audio.volume = 0.6f;
                }
                switch (what)
                {
                    case "creak":
                        // Started only when the source is idle, so calling this every tick does
                        // not restart the loop.
                        if (s_creak != null && !s_audio.isPlaying) { s_audio.clip = s_creak; s_audio.loop = true; s_audio.pitch = 0.9f; s_audio.Play(); }
                        break;
                    case "stop":
                        // Acts only while a looping clip, the creak, is playing.
                        if (s_audio.isPlaying && s_audio.loop) s_audio.Stop();
                        break;
                    case "crack":
                        // Cracks play at most once per 0.3 s.
                        if (s_crack != null && Time.time >= s_nextOneShot) { s_nextOneShot = Time.time + 0.3f; s_audio.PlayOneShot(s_crack, 0.9f); }
                        break;
                    case "hook":
                        if (s_hookClip != null) s_audio.PlayOneShot(s_hookClip, 0.7f);
                        break;
                    case "heal":
                        if (s_healClip != null) s_audio.PlayOneShot(s_healClip, 0.5f);
                        break;
                }
            }
            catch { }
        }

        private static float s_nextOneShot;

        // Art: drawn once at runtime.
        private static Texture2D Rounded(int w, int h, int r)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.ARGB32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float a = 1f;
                    int dx = x < r ? r - x : x >= w - r ? x - (w - r - 1) : 0;
                    int dy = y < r ? r - y : y >= h - r ? y - (h - r - 1) : 0;
                    if (dx > 0 && dy > 0) a = Mathf.Clamp01(r + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Filled disc: alpha is 1 inside radius mid and fades over one pixel at the rim.
        /// </summary>
        private static Texture2D Circle(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            float mid = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(mid - dist + 0.5f)));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Radial glow: alpha is (1 - distance/mid) raised to 2.2, so 1 at the centre, 0 at the
        /// rim, and falling off quickly.
        /// </summary>
        private static Texture2D Glow(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            float mid = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid)) / mid;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - dist), 2.2f)));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds every GUI texture on the first call only.
        /// </summary>
        private static void Art()
        {
            if (s_white != null) return;
            s_white = new Texture2D(1, 1);
            s_white.SetPixel(0, 0, Color.white);
            s_white.Apply();
            s_round = Rounded(64, 64, 14);
            s_roundSmall = Rounded(32, 32, 7);
            s_circle = Circle(128);
            s_glow = Glow(128);
        }

        /// <summary>
        /// Searches fonts once. It prefers a name containing both "Averia" and "Bold", then any
        /// name with "Averia" or "Norse". Null keeps the skin's own font.
        /// </summary>
        private static Font GameFont()
        {
            if (!s_fontLooked)
            {
                s_fontLooked = true;
                try
                {
                    Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                    foreach (Font f in all)
                    {
                        if (f != null && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0 && f.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            s_font = f;
                            break;
                        }
                    }
                    if (s_font == null)
                    {
                        foreach (Font f in all)
                        {
                            if (f != null && (f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0 || f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                s_font = f;
                                break;
                            }
                        }
                    }
                }
                catch { }
            }
            return s_font;
        }

        /// <summary>
        /// Builds a new style on each call, copied from the label skin, bold, with rich text off.
        /// </summary>
        private static GUIStyle Style(float size, TextAnchor anchor, Color c)
        {
            GUIStyle st = new GUIStyle(GUI.skin.label) { alignment = anchor, fontSize = Mathf.RoundToInt(size), fontStyle = FontStyle.Bold, richText = false };
            Font font = GameFont();
            if (font != null) st.font = font;
            st.normal.textColor = c;
            return st;
        }

        /// <summary>
        /// Rounded bar tinted c, using DrawTexture's border-radius overload with the given corner
        /// radius.
        /// </summary>
        private static void Bar(Rect r, Color c, float radius)
        {
            GUI.color = c;
            GUI.DrawTexture(r, s_roundSmall, ScaleMode.StretchToFill, true, 0f, c, 0f, radius);
        }

        // The fish finder: rod in hand with nothing cast past the Angler level, a little panel listing the fish near you and what each takes.
        private static string s_finderText = "";
        private static float s_finderNext;

        /// <summary>
        /// Shown only with a local player, the HUD visible, FishFinderLevel at 0 or more and
        /// reached, and a Tool in the right hand whose name contains "rod". While a float is out,
        /// it shows only the nibbling fish, or nothing.
        /// </summary>
        private static void FinderGUI()
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || Hud.IsUserHidden() || s_finderLevel.Value < 0 || Plugin.Level() < s_finderLevel.Value) return;
            // The right-hand item is fetched through reflection.
            ItemDrop.ItemData right = Traverse.Create(pl).Method("GetRightItem").GetValue<ItemDrop.ItemData>();
            if (right == null || right.m_shared == null || right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool
                || (right.m_shared.m_name.IndexOf("fishingrod", StringComparison.OrdinalIgnoreCase) < 0 && right.m_shared.m_name.IndexOf("rod", StringComparison.OrdinalIgnoreCase) < 0)) return;
            try
            {
                // FindFloat is called through reflection for this player. A found float ends the
                // method before the list is drawn.
                FishingFloat ff = Traverse.Create(typeof(FishingFloat)).Method("FindFloat", new Type[] { typeof(Character) }).GetValue<FishingFloat>(pl);
                if (ff != null)
                {
                    Fish nib = Traverse.Create(ff).Field("m_nibbler").GetValue<Fish>();
                    if (nib != null)
                    {
                        string fname = "A fish"; int fq = 0;
                        try
                        {
                            ItemDrop fitem = Plugin.ItemOf(nib);
                            if (fitem != null && fitem.m_itemData != null)
                            {
                                fname = Localization.instance.Localize(fitem.m_itemData.m_shared.m_name);
                                // Stars are quality minus 1. Two or more stars colour the label
                                // gold.
                                fq = Mathf.Max(0, fitem.m_itemData.m_quality - 1);
                            }
                        }
                        catch { }
                        // UI scale relative to a 1080-pixel-high screen.
                        float sFN = Screen.height / 1080f;
                        string label = fname + (fq > 0 ? " " + new string('★', fq) : "") + " is nibbling...";
                        GUI.Label(new Rect(0, Screen.height * 0.3f, Screen.width, 40 * sFN), label, Style(26 * sFN, TextAnchor.MiddleCenter, fq >= 2 ? new Color(1f, 0.85f, 0.35f) : new Color(0.95f, 0.92f, 0.85f)));
                    }
                    return;
                }
            }
            catch { }
            // The list is rebuilt at most every 0.5 s. In between, the cached text is redrawn.
            if (Time.time >= s_finderNext)
            {
                s_finderNext = Time.time + 0.5f;
                Dictionary<string, int> counts = new Dictionary<string, int>();
                Dictionary<string, string> baits = new Dictionary<string, string>();
                // Range is at least 3 m whatever the setting.
                float range = Mathf.Max(3, s_finderRange.Value);
                foreach (IMonoUpdater u in Fish.Instances)
                {
                    Fish f = u as Fish;
                    if (f == null || Vector3.Distance(f.transform.position, pl.transform.position) > range) continue;
                    string name = "Fish";
                    try
                    {
                        ItemDrop fi = Plugin.ItemOf(f);
                        if (fi != null && fi.m_itemData != null) name = Localization.instance.Localize(fi.m_itemData.m_shared.m_name) + (fi.m_itemData.m_quality > 1 ? " " + new string('★', fi.m_itemData.m_quality - 1) : "");
                    }
                    catch { }
                    // Fish are grouped by display name, stars included. Bait is read from the
                    // first fish of each name and lists only baits with a chance above 0, joined
                    // by " / ".
                    int c; counts.TryGetValue(name, out c); counts[name] = c + 1;
                    if (!baits.ContainsKey(name))
                    {
                        string bs = "";
                        try
                        {
                            if (f.m_baits != null) foreach (Fish.BaitSetting b in f.m_baits)
                                    if (b != null && b.m_bait != null && b.m_bait.m_itemData != null && b.m_chance > 0f) { string bn = Localization.instance.Localize(b.m_bait.m_itemData.m_shared.m_name); bs = bs.Length == 0 ? bn : bs + " / " + bn; }
                        }
                        catch { }
                        baits[name] = bs;
                    }
                }
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (KeyValuePair<string, int> kv in counts)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(kv.Key).Append(" ×").Append(kv.Value);
                    string bline;
                    if (baits.TryGetValue(kv.Key, out bline) && bline.Length > 0) sb.Append("  ·  ").Append(bline);
                }
                // An empty scan shows "nothing within N m", with N the range after the 3 m floor.
                s_finderText = sb.Length > 0 ? sb.ToString() : "nothing within " + Mathf.RoundToInt(range) + " m";
            }
            float sF = Screen.height / 1080f;
            // Panel height grows by 18 scaled pixels per text line.
            int lines = 1; foreach (char ch in s_finderText) if (ch == '\n') lines++;
            float fw = 380 * sF, fh = (26 + 18 * lines) * sF;
            float fx = (Screen.width - fw) * 0.5f, fy = Screen.height * 0.8f;
            Color keepF = GUI.color;
            GUI.color = new Color(0.78f, 0.62f, 0.28f, 0.8f);
            // A gold border 2 px larger on each side, with the dark panel drawn over it.
            GUI.DrawTexture(new Rect(fx - 2 * sF, fy - 2 * sF, fw + 4 * sF, fh + 4 * sF), s_round, ScaleMode.StretchToFill, true, 0, GUI.color, 0, 10);
            GUI.color = new Color(0.08f, 0.06f, 0.05f, 0.8f);
            GUI.DrawTexture(new Rect(fx, fy, fw, fh), s_round, ScaleMode.StretchToFill, true, 0, GUI.color, 0, 10);
            Rect head = new Rect(fx, fy + 4 * sF, fw, 18 * sF);
            GUI.Label(head, "FISH FINDER  " + Mathf.RoundToInt(s_finderRange.Value) + " m", Style(12 * sF, TextAnchor.MiddleCenter, new Color(0.85f, 0.8f, 0.68f, 0.9f)));
            GUI.Label(new Rect(fx + 10 * sF, fy + 22 * sF, fw - 20 * sF, 18 * sF * lines), s_finderText, Style(13 * sF, TextAnchor.UpperCenter, new Color(0.95f, 0.92f, 0.85f)));
            GUI.color = keepF;
        }

        /// <summary>
        /// Runs every GUI event while Active. With no current fight it shows the finder instead.
        /// The fight panel also needs ShowGauge on and the HUD visible, and its layout scales with
        /// screen height.
        /// </summary>
        internal static void OnGUI()
        {
            if (!Active) return;
            Art();
            if (s_float == null || s_fish == null || s_float.GetCatch() == null) { try { FinderGUI(); } catch (Exception e) { Plugin.Warn("finder: " + e.Message); } return; }
            if (!s_showBar.Value || Hud.IsUserHidden()) return;
            float s = Screen.height / 1080f;
            float dt = Time.deltaTime;
            // The fight style line appears only from DoubleLevel.
            bool showKind = Plugin.Level() >= Plugin.DoubleLevel.Value;
            // A pulse from 0 to 1 at 7 radians per second, used to flicker the red and amber
            // colours.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 7f);
            bool running = s_phase == Phase.Run;
            bool tense = !running && s_phase == Phase.Tense;
            float line = Traverse.Create(s_float).Field("m_lineLength").GetValue<float>();
            // Fraction reeled in. Example: 20 m at hook time and 5 m now gives 0.75. A line longer
            // than at the start gives 0.
            float pulled = 1f - Mathf.Clamp01(line / s_startLine);
            // Frame-rate-independent smoothing: each frame closes 1 - exp(-8·dt) of the gap, about
            // 12.5% at 60 fps.
            s_lineShown = Mathf.Lerp(s_lineShown, pulled, 1f - Mathf.Exp(-8f * dt));
            Player pl = Player.m_localPlayer;
            // Without a player, 100 of 100 is shown.
            float stam = pl != null ? pl.GetStaminaPercentage() * pl.GetMaxStamina() : 100f;
            float stamMax = pl != null ? Mathf.Max(1, pl.GetMaxStamina()) : 100f;
            // Red pulses while running and amber during Tense, otherwise green. Exhaustion
            // overrides it with grey.
            Color c = running ? Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(1f, 0.45f, 0.3f), pulse)
                : tense ? Color.Lerp(new Color(1f, 0.7f, 0.2f), new Color(1f, 0.9f, 0.5f), pulse)
                : new Color(0.35f, 0.9f, 0.4f);
            if (s_exhausted) c = new Color(0.6f, 0.6f, 0.65f);
            // Priority for the big word and the hint: exhausted, then running, then tense, then
            // tired, then rest.
            string word = s_exhausted ? "BREATHE" : running ? "HOLD!" : tense ? "GET READY" : s_tired ? "LAND IT" : "REEL";
            string action = s_exhausted ? "out of stamina - let go, the fish stays on" : running ? "let go of Pull - the fish is running" : tense ? "it's about to run - be ready to let go of Pull" : s_tired ? "it's spent - reel it all the way in" : s_reeling ? "keep pulling" : "hold Pull (Mouse 2)";

            // At 1080p the panel is 652 × 226 px, centred, with its top at 38% of screen height.
            float panel = 620f * s;
            float pad = 16 * s;
            float icon = 118 * s;
            float w = panel + pad * 2;
            float h = 226 * s;
            float th = 2.5f * s;
            float x = (Screen.width - w) * 0.5f;
            float y = Screen.height * 0.38f;
            Color keep = GUI.color;

            Color glow = running ? c : (tense ? c : new Color(0.78f, 0.62f, 0.28f, 0.9f));
            GUI.color = glow;
            // An outline drawn th larger on every side: the phase colour during Run and Tense,
            // gold at rest.
            GUI.DrawTexture(new Rect(x - th, y - th, w + th * 2, h + th * 2), s_round, ScaleMode.StretchToFill, true, 0, glow, 0, 14);

            Color panelCol = new Color(0.08f, 0.06f, 0.05f, 0.86f);
            if (s_flash > 0) panelCol = Color.Lerp(panelCol, new Color(0.5f, 0.1f, 0.05f, 0.9f), s_flash);
            if (s_flash < 0) panelCol = Color.Lerp(panelCol, new Color(0.1f, 0.4f, 0.15f, 0.9f), -s_flash);
            // A gold ring around the icon marks hard fish (diff above 0.55) or a big one.
            bool treasure = s_diff > 0.55f || s_lunker;
            // The wood sprite gets a dark shade tinted by the flash. Without it, the flat panel
            // takes the same tint.
            Sprite wood = WoodPanel();
            if (wood != null)
            {
                DrawSprite(new Rect(x, y, w, h), wood, new Color(1f, 1f, 1f, 0.97f));
                Color shade = new Color(0, 0, 0, 0.42f);
                if (s_flash > 0) shade = Color.Lerp(shade, new Color(0.5f, 0.05f, 0.02f, 0.6f), s_flash);
                if (s_flash < 0) shade = Color.Lerp(shade, new Color(0.05f, 0.35f, 0.1f, 0.6f), -s_flash);
                GUI.color = shade;
                GUI.DrawTexture(new Rect(x, y, w, h), s_round, ScaleMode.StretchToFill, true, 0, shade, 0, 14);
            }
            else
            {
                GUI.color = panelCol;
                GUI.DrawTexture(new Rect(x, y, w, h), s_round, ScaleMode.StretchToFill, true, 0, panelCol, 0, 14);
            }

            float ix = x + pad + 6 * s;
            float iy = y + 18 * s;
            GUI.color = new Color(c.r, c.g, c.b, 0.55f);
            GUI.DrawTexture(new Rect(ix - icon * 0.3f, iy - icon * 0.3f, icon * 1.6f, icon * 1.6f), s_glow);
            if (treasure)
            {
                GUI.color = new Color(0.95f, 0.78f, 0.3f);
                GUI.DrawTexture(new Rect(ix - 5 * s, iy - 5 * s, icon + 10 * s, icon + 10 * s), s_circle);
            }
            GUI.color = c;
            GUI.DrawTexture(new Rect(ix, iy, icon, icon), s_circle);
            GUI.color = new Color(0.1f, 0.08f, 0.06f, 0.95f);
            GUI.DrawTexture(new Rect(ix + 5 * s, iy + 5 * s, icon - 10 * s, icon - 10 * s), s_circle);
            Sprite fishIcon = null;
            try { ItemDrop it = Plugin.ItemOf(s_fish); fishIcon = it != null && it.m_itemData != null ? it.m_itemData.GetIcon() : null; } catch { }
            // During Tense the icon shakes ±3 px vertically. It also shifts sideways by s_fishPos
            // times 12% of the icon size.
            float shake = tense ? Mathf.Sin(Time.time * 35f) * 3f * s : 0;
            float pull = s_fishPos * icon * 0.12f;
            GUI.color = Color.white;
            if (fishIcon != null && fishIcon.texture != null)
            {
                Rect r = fishIcon.textureRect;
                Rect uv = new Rect(r.x / fishIcon.texture.width, r.y / fishIcon.texture.height, r.width / fishIcon.texture.width, r.height / fishIcon.texture.height);
                GUI.DrawTextureWithTexCoords(new Rect(ix + icon * 0.18f + pull, iy + icon * 0.18f + shake, icon * 0.64f, icon * 0.64f), fishIcon.texture, uv);
            }
            // The arrow points the way the fish runs. It is absent for Sinkers.
            if (running && s_runDir != 0) GUI.Label(new Rect(s_runDir > 0 ? ix + icon - 14 * s : ix - 26 * s, iy + icon * 0.5f - 20 * s, 40 * s, 40 * s), s_runDir > 0 ? "\u25b6" : "\u25c0", Style(30 * s, TextAnchor.MiddleCenter, c));
            string name = "Fish";
            // The same name-and-stars format as the finder.
            try { ItemDrop it = Plugin.ItemOf(s_fish); if (it != null && it.m_itemData != null) name = Localization.instance.Localize(it.m_itemData.m_shared.m_name) + (it.m_itemData.m_quality > 1 ? " " + new string('★', it.m_itemData.m_quality - 1) : ""); } catch { }
            GUI.Label(new Rect(ix - 30 * s, iy + icon + 4 * s, icon + 60 * s, 20 * s), name, Style(14 * s, TextAnchor.MiddleCenter, new Color(0.95f, 0.9f, 0.8f)));

            // text column
            float tx = ix + icon + pad + 10 * s;
            float tw = (x + w - pad) - tx;
            GUI.Label(new Rect(tx, y + 14 * s, tw, 52 * s), word, Style(44 * s, TextAnchor.MiddleLeft, c));
            // Counts the run in progress and is capped at the total. Example: one run done and
            // running gives "run 2 of 3".
            string run = s_tired ? "spent" : "run " + Mathf.Min(s_runsDone + (running ? 1 : 0), s_runsTotal) + " of " + s_runsTotal;
            GUI.Label(new Rect(tx, y + 14 * s, tw, 52 * s), run + (s_lunker ? "  •  big one" : ""), Style(14 * s, TextAnchor.MiddleRight, new Color(0.85f, 0.8f, 0.68f, 0.9f)));
            GUI.Label(new Rect(tx, y + 64 * s, tw, 22 * s), action, Style(15 * s, TextAnchor.MiddleLeft, new Color(0.9f, 0.86f, 0.78f)));
            if (showKind)
                GUI.Label(new Rect(tx, y + 86 * s, tw, 18 * s), KindName(s_kind), Style(12 * s, TextAnchor.MiddleLeft, new Color(0.8f, 0.75f, 0.65f, 0.8f)));

            // rows: the line (cracks you can see), the fish pulled in, your stamina
            float rows = y + 114 * s;
            GUI.Label(new Rect(tx, rows, 70 * s, 18 * s), "LINE", Style(12 * s, TextAnchor.MiddleLeft, new Color(0.85f, 0.8f, 0.68f, 0.9f)));
            // Segment width is the space left after the label and the 6 px gaps, shared evenly.
            // The Max guards a zero crack count.
            float seg = (tw - 70 * s - (s_maxCracks - 1) * 6 * s) / Mathf.Max(1, s_maxCracks);
            for (int i = 0; i < s_maxCracks; i++)
            {
                bool broke = i < s_cracks;
                // Only the first unbroken segment fills, with the current fray.
                bool filling = i == s_cracks && s_fray > 0.01f;
                Rect cr = new Rect(tx + 70 * s + i * (seg + 6 * s), rows + 3 * s, seg, 12 * s);
                Bar(cr, broke ? new Color(1f, 0.25f, 0.2f, 0.25f) : new Color(0.85f, 0.75f, 0.5f), 4f);
                if (filling) Bar(new Rect(cr.x, cr.y, cr.width * s_fray, cr.height), Color.Lerp(new Color(1f, 0.4f, 0.2f), new Color(1f, 0.2f, 0.1f), pulse), 4f);
            }
            // A perfect fight can have no cracks, since cracks need red pulling. The warning shows
            // once cracks reach max - 1.
            GUI.Label(new Rect(tx + 70 * s, rows + 16 * s, tw - 70 * s, 16 * s), s_perfect ? "unmarked - a perfect catch so far" : s_cracks >= s_maxCracks - 1 ? "one more and it snaps!" : s_cracks + " of " + s_maxCracks + " cracks", Style(11 * s, TextAnchor.MiddleLeft, s_cracks >= s_maxCracks - 1 ? new Color(1f, 0.5f, 0.4f) : new Color(0.8f, 0.75f, 0.65f, 0.8f)));

            float rows2 = rows + 42 * s;
            GUI.Label(new Rect(tx, rows2, 70 * s, 20 * s), "CATCH", Style(12 * s, TextAnchor.MiddleLeft, new Color(0.85f, 0.8f, 0.68f, 0.9f)));
            Rect cf = new Rect(tx + 70 * s, rows2, tw - 70 * s, 20 * s);
            Bar(cf, new Color(1f, 1f, 1f, 0.1f), 6f);
            Bar(new Rect(cf.x, cf.y, cf.width * s_lineShown, cf.height), running ? new Color(0.4f, 0.55f, 0.75f) : new Color(0.45f, 0.72f, 1f), 6f);
            // The length text turns dark over a nearly full bar so it stays readable.
            GUI.Label(new Rect(cf.x, cf.y, cf.width - 8 * s, cf.height), Mathf.RoundToInt(line) + " m", Style(12 * s, TextAnchor.MiddleRight, s_lineShown > 0.85f ? new Color(0, 0, 0, 0.7f) : new Color(1, 1, 1, 0.9f)));

            float rows3 = rows2 + 30 * s;
            float sf = Mathf.Clamp01(stam / stamMax);
            GUI.Label(new Rect(tx, rows3, 70 * s, 16 * s), "STAMINA", Style(11 * s, TextAnchor.MiddleLeft, new Color(0.85f, 0.8f, 0.68f, 0.8f)));
            Rect sr = new Rect(tx + 70 * s, rows3 + 3 * s, tw - 70 * s, 10 * s);
            Bar(sr, new Color(1f, 1f, 1f, 0.1f), 4f);
            Bar(new Rect(sr.x, sr.y, sr.width * sf, sr.height), s_exhausted ? new Color(0.6f, 0.6f, 0.65f) : sf < 0.25f ? new Color(1f, 0.55f, 0.3f) : new Color(0.95f, 0.85f, 0.3f), 4f);

            // Restores the GUI colour that the drawing above kept changing.
            GUI.color = keep;
        }

        [HarmonyPatch]
        internal static class MinigamePatches
        {
            // While the fight runs, a hooked fish does not escape on its own timer.
            [HarmonyPatch(typeof(Fish), "Escape")]
            [HarmonyPrefix]
            private static bool Escape(Fish __instance)
            {
                // Returning false skips the game's Escape for a hooked fish while Active.
                // s_ourEscape lets DriveEscape's writes through, and errors fall back to running
                // the original.
                try
                {
                    if (!Active || s_ourEscape) return true;
                    return !__instance.IsHooked();
                }
                catch { return true; }
            }

            [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
            [HarmonyPostfix]
            private static void FixedUpdate(FishingFloat __instance)
            {
                try
                {
                    // Step runs only for a valid float owned here whose owner is the local player.
                    // The fight state is static, so one float is tracked at a time.
                    if (!Active || __instance == null) return;
                    ZNetView nv = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    Character owner = Traverse.Create(__instance).Method("GetOwner").GetValue<Character>();
                    if (owner == null || owner != Player.m_localPlayer) return;
                    // Passes the fixed step so fray and heal timing follow physics ticks rather
                    // than frames.
                    Step(__instance, owner, Time.fixedDeltaTime);
                }
                catch (Exception e) { Plugin.Warn("minigame: " + e.Message); }
            }
        }
    }
}
