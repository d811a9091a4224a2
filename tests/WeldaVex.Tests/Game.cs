// The host for the tests, as example/ plays it: Hooked, then the plugin, loaded once (Harmony patches stay for
// the process); each test gets a fresh player by fresh water, and what the game said to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using WeldaVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldaVex.Tests
{
    /// <summary>
    /// Built once per test process and shared by every test, which is why tests never run in
    /// parallel.
    /// </summary>
    internal static class Game
    {
        internal static readonly GameObject s_bepInEx;
        private static StringWriter s_said;

        static Game()
        {
            // The config is written before the Plugin component is added, so the values it loads
            // come from this file. The window test expects "100%" for Big catch because of it.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/" + Plugin.Guid + ".cfg", "[Perks]\nBigCatchChance = 1\n\n[Minigame]\nBigOneChanceNightRain = 1\n");
            // Hooked is loaded ahead of the plugin; the load test expects HookedBridge.Found to be
            // true.
            Assembly.Load("Hooked");
            // These clips are created rather than loaded, so only their names exist. The panel
            // test looks for sfx_fishingfloat_hooked in the output.
            foreach (var clip in new[] { "sfx_rope_creak", "sfx_wood_break", "sfx_fishingfloat_hooked" }) new AudioClip { name = clip };
            // 0.02 s a step, so 50 steps make one second; StepUntil counts its seconds in these
            // steps.
            Time.fixedDeltaTime = Time.deltaTime = 0.02f;
            s_bepInEx = new GameObject("BepInEx_Manager");
            s_bepInEx.AddComponent<Plugin>();
        }

        // A player at this Fishing level with a rod in hand by empty water; the chances at 0, the rest as loaded.
        internal static Player Start(float level, Minigame.Mode mode = Minigame.Mode.Draravo)
        {
            // Time only moves forward here. With tests at least 100 s apart, anything an earlier
            // test timed for a minute has run out.
            Time.time += 100f;
            Console.SetOut(s_said = new StringWriter());
            // Fish objects from earlier tests are never destroyed. Without this they would stay in
            // the list and be counted by the finder and Read the water.
            Fish.Instances.Clear();
            // A fresh Minimap whose Awake replaces the instance, so each test starts with no pins.
            new GameObject("_GameMain").AddComponent<Minimap>();
            EnvMan.s_night = false;
            Minigame.ModeSetting.Value = mode;
            // All landing-perk chances start at 0; a test that needs one sets it.
            Plugin.BigChance.Value = Plugin.DoubleChance.Value = Plugin.MasterDoubleChance.Value = 0f;
            Plugin.SteadyLevel.Value = 10;
            Plugin.BarCurve.Value = "0:0, 10:8, 30:24, 50:48, 75:72, 100:96";
            var p = new GameObject("Player").AddComponent<Player>();
            p.m_skillLevels[Skills.SkillType.Fishing] = level;
            p.m_rightItem = new ItemDrop.ItemData { m_shared = { m_name = "$item_fishingrod", m_itemType = ItemDrop.ItemData.ItemType.Tool } };
            Player.m_localPlayer = p;
            return p;
        }

        internal static string Said => s_said.ToString();

        internal static Fish AddFish(string prefab, int stars, float hookForce, float distance)
        {
            var f = new GameObject(prefab + "(Clone)").AddComponent<Fish>();
            f.transform.position = new Vector3(0f, 0f, distance);
            f.m_hookForce = hookForce;
            f.m_itemDrop.m_itemData.m_shared.m_name = prefab;
            f.m_itemDrop.m_itemData.m_shared.m_maxQuality = 4;
            f.m_itemDrop.m_itemData.m_quality = stars + 1;
            var bait = new GameObject("FishingBait").AddComponent<ItemDrop>();
            bait.m_itemData.m_shared.m_name = "Fishing bait";
            f.m_baits.Add(new Fish.BaitSetting { m_bait = bait, m_chance = 1f });
            return f;
        }

        internal static FishingFloat Cast(Character owner, Fish at)
        {
            var ff = new GameObject("FishingFloat(Clone)").AddComponent<FishingFloat>();
            ff.Setup(owner, at.transform.position);
            return ff;
        }

        internal static FishingFloat Hook(Player p, Fish f)
        {
            var ff = Cast(p, f);
            ff.Catch(f);
            return ff;
        }

        // One fixed step of the game with Pull held or not, and what the plugin then shows.
        internal static List<string> Step(FishingFloat ff, Fish f, bool pull)
        {
            // No engine loop runs, so the clock is advanced by hand before each step.
            Time.time += Time.fixedDeltaTime;
            Player.m_localPlayer.m_pulling = pull;
            // FixedUpdate is private and is reached by name: the float reels first, then the fish
            // decides on a run.
            ff.gameObject.SendMessage("FixedUpdate");
            f.gameObject.SendMessage("FixedUpdate");
            return Look();
        }

        // Steps until the panel shows what is wanted (or the float is gone); false after the seconds run out.
        internal static bool StepUntil(FishingFloat ff, Fish f, Func<List<string>, bool> pull, string wanted, float seconds)
        {
            var shown = Look();
            // Destroy makes the float compare false, so the loop stops once the fish is landed or
            // lost.
            for (float t = 0f; t < seconds && ff; t += Time.fixedDeltaTime)
            {
                shown = Step(ff, f, pull(shown));
                if (wanted != null && shown.Contains(wanted)) return true;
            }
            // When nothing is wanted, success means the float is gone within the time.
            return wanted == null && !ff;
        }

        internal static List<string> Look()
        {
            s_bepInEx.SendMessage("OnGUI");
            return GUI.TakeScreen();
        }
    }
}
