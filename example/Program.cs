// The start: plays BepInEx's, Unity's and the game's part, and no more. It loads Hooked (unless --no-hooked)
// and the plugin, puts a player with a rod by the water and the fish named on the command line, and fishes each.
// Usage: dotnet run --project example -- LEVEL PREFAB:STARS:HOOKFORCE... [--night] [--rain] [--sloppy] [--no-hooked]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DraravoProfessions;
using Hooked.Fishing;
using UnityEngine;

internal static class Program
{
    private static readonly string[] s_words = { "REEL", "GET READY", "HOLD!", "LAND IT", "BREATHE" };
    private static GameObject s_bepInEx;

    private static int Main(string[] args)
    {
        var opts = args.Where(a => a.StartsWith("--")).ToList();
        var rest = args.Where(a => !a.StartsWith("--")).ToList();
        if (rest.Count < 2 || !float.TryParse(rest[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float level))
        {
            Console.WriteLine("usage: LEVEL PREFAB:STARS:HOOKFORCE... [--night] [--rain] [--sloppy] [--no-hooked]");
            return 2;
        }
        bool hooked = !opts.Contains("--no-hooked");
        if (hooked) Assembly.Load("Hooked");
        Time.fixedDeltaTime = Time.deltaTime = 0.02f;

        // BepInEx: the plugin on a GameObject of its own
        s_bepInEx = new GameObject("BepInEx_Manager");
        s_bepInEx.AddComponent<WeldaVex.Plugin>();

        // the game: the map, the weather, its sound clips, a player by the water and the fish, each taking a bait
        new GameObject("_GameMain").AddComponent<Minimap>();
        EnvMan.s_night = opts.Contains("--night");
        EnvMan.s_wet = opts.Contains("--rain");
        foreach (var clip in new[] { "sfx_rope_creak", "sfx_wood_break", "sfx_fishingfloat_hooked", "sfx_pickup" }) new AudioClip { name = clip };
        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        player.m_skillLevels[Skills.SkillType.Fishing] = level;
        var bait = new GameObject("FishingBait").AddComponent<ItemDrop>();
        bait.m_itemData.m_shared.m_name = "Fishing bait";
        var fish = new List<Fish>();
        for (int i = 1; i < rest.Count; i++)
        {
            var p = rest[i].Split(':');
            var f = new GameObject(p[0] + "(Clone)").AddComponent<Fish>();
            f.transform.position = new Vector3(0f, 0f, 5f * i);
            f.m_hookForce = float.Parse(p[2], CultureInfo.InvariantCulture);
            f.m_itemDrop.m_itemData.m_shared.m_name = p[0];
            f.m_itemDrop.m_itemData.m_shared.m_maxQuality = 4;
            f.m_itemDrop.m_itemData.m_quality = int.Parse(p[1]) + 1;
            f.m_baits.Add(new Fish.BaitSetting { m_bait = bait, m_chance = 1f });
            fish.Add(f);
        }

        Console.WriteLine("== Professions window ==\n" + Content.Window());
        Console.WriteLine("> Read the water: " + Content.Press("Read the water"));
        PrintPins();
        player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_name = "$item_fishingrod", m_itemType = ItemDrop.ItemData.ItemType.Tool } };
        foreach (var f in fish) FishFor(player, f, hooked, opts.Contains("--sloppy"));

        Console.WriteLine("\n> Fish log: " + Content.Press("Fish log"));
        Time.time += 61f;
        s_bepInEx.SendMessage("Update");
        PrintPins();
        return 0;
    }

    private static void FishFor(Player player, Fish fish, bool hooked, bool sloppy)
    {
        Console.WriteLine($"\n== {fish.name}, {Vector3.Distance(player.transform.position, fish.transform.position):0} m out ==");
        Show("rod in hand");
        var ff = new GameObject("FishingFloat(Clone)").AddComponent<FishingFloat>();
        ff.Setup(player, fish.transform.position);
        Console.WriteLine($"cast: pull stamina {ff.m_pullStaminaUse:0.##}/s, hold stamina {ff.m_hookedStaminaPerSec:0.##}/s, " +
                          $"max distance {ff.m_maxDistance:0.#} m, break distance {ff.m_breakDistance:0.#} m, range {ff.m_range:0.#} m");
        ff.m_nibbler = fish;
        Show("nibble");
        ff.Catch(fish);
        if (hooked && HookedBite(ff, fish))
        {
            fish.Pickup(player);
            UnityEngine.Object.Destroy(ff.gameObject);
        }
        else Fight(player, ff, fish, sloppy);
        Console.WriteLine("inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + new string('★', i.m_quality - 1))));
        player.m_skillExperience.TryGetValue(Skills.SkillType.Fishing, out float xp);
        Console.WriteLine($"Fishing experience gained: {xp:0.##}");
    }

    // Hooked's bite; false when no session came of it (the plugin skips Hooked in Draravo mode).
    private static bool HookedBite(FishingFloat ff, Fish fish)
    {
        var before = FishingSession.Active;
        FishingSession.Start(ff, fish);
        var s = FishingSession.Active;
        if (s == before) return false;
        Console.WriteLine($"Hooked session: skill {s.SkillLevel:0}, base difficulty {s.baseDifficulty:0.##}, bar difficulty {s.Bar.Difficulty:0.##}, " +
                          $"bar height {s.Bar.BarHeight:0.#} of {BobberBar.TrackHeight:0}, wander x{s.Bar.WanderScale:0.##}, escape {s.preset.Escape:0.##}");
        return true;
    }

    // The fight at 50 steps a second until the float is gone: the player reads the panel's word and pulls or lets go.
    private static void Fight(Player player, FishingFloat ff, Fish fish, bool sloppy)
    {
        string shown = null;
        bool pull = true, breathing = false;
        for (int step = 0; ff && step < 50 * 600; step++)
        {
            Time.time += Time.fixedDeltaTime;
            player.m_pulling = pull;
            ff.gameObject.SendMessage("FixedUpdate");
            fish.gameObject.SendMessage("FixedUpdate");
            if (!pull) player.AddStamina(10f * Time.fixedDeltaTime);
            var screen = Look();
            string word = screen.FirstOrDefault(s_words.Contains);
            if (word != shown) Console.WriteLine($"{Time.time:0.00}s: " + string.Join(" | ", screen));
            shown = word;
            breathing = word == "BREATHE" || breathing && player.GetStaminaPercentage() < 1f; // out of breath: wait for it all back
            pull = sloppy || !breathing && (word == null || word == "REEL" || word == "LAND IT");
        }
        player.m_pulling = false;
    }

    private static void Show(string when)
    {
        Time.time += 0.5f;
        Console.WriteLine(when + ": " + string.Join(" | ", Look()));
    }

    private static List<string> Look()
    {
        s_bepInEx.SendMessage("OnGUI");
        return GUI.TakeScreen();
    }

    private static void PrintPins() =>
        Console.WriteLine("map pins: " + (Minimap.instance.m_pins.Count == 0 ? "none" : string.Join(", ", Minimap.instance.m_pins.Select(p => $"{p.m_name} at {p.m_pos.z:0} m"))));
}
