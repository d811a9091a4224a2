// One test a job (JOBS.md), each through the plugin as Awake joined it and the game's stand-ins.
using System.Linq;
using DraravoProfessions;
using Hooked.Fishing;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>
    /// Game's static constructor runs once for the process, so every test first calls Game.Start to
    /// reset the player, map, fish list, mode and chances; tests depend on that reset and not on
    /// their order.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void LoadRegistersTheLadderTheButtonsAndTheHookedBridge()
        {
            Game.Start(50);
            string window = Content.Window();
            // Window writes one line per perk, starting with "  [x] " or "  [ ] ", while button
            // lines start with "  <", so this counts the perks of every registered ladder.
            Assert.Equal(7, window.Split('\n').Count(l => l.StartsWith("  [")));
            Assert.Contains("  [x] 45 Big catch: 100% chance a landed fish is one size bigger.", window); // from the .cfg file
            Assert.Contains("<Read the water> from level 50", window);
            Assert.Contains("<Fish log> from level 0", window);
            // Fish log's button needs level 0, so at level 50 Press runs its action instead of
            // returning the "Needs" text.
            Assert.Equal("Your fish log is empty. Land a fish in the Draravo fight to start it.", Content.Press("Fish log"));
            Assert.True(HookedBridge.Found);
        }

        [Fact]
        public void LandingInTheDraravoFightFillsTheFishLog()
        {
            var p = Game.Start(20);
            // Each fish is hooked, stepped once with Pull released, then picked up directly, so no
            // fight is played out.
            foreach (var (prefab, stars) in new[] { ("Fish1", 1), ("Fish1", 2), ("Fish2", 0) })
            {
                var f = Game.AddFish(prefab, stars, 2f, 5f);
                Game.Step(Game.Hook(p, f), f, false);
                Assert.True(f.Pickup(p));
            }
            // The stars shown are one more than the fish was given, the size bigger of a perfect
            // catch: stars 2 means quality 3, bumped to 4, shown ★★★.
            Assert.Equal("Fish1: 2 caught, best ★★★, 2 perfect\nFish2: 1 caught, best ★, 1 perfect\n\n2 species, 3 fish, 3 perfect catches.", Content.Press("Fish log"));
            Assert.Contains("New species in your fish log: Fish2.", Game.Said);
            Assert.Contains("Personal best Fish1: ★★★.", Game.Said);
        }

        [Fact]
        public void ReadTheWaterMarksTheFishInRangeForAMinute()
        {
            Game.Start(50);
            // Start cleared Fish.Instances, so no fish exist yet; the player stands at the origin
            // and fish lie along z, so 10 m and 79 m are inside 80 m and 81 m is not.
            Assert.Equal("No fish within 80 m.", Content.Press("Read the water"));
            Game.AddFish("Fish1", 0, 2f, 10f);
            Game.AddFish("Fish2", 0, 2f, 79f);
            Game.AddFish("Fish3", 0, 2f, 81f);
            Content.Press("Read the water");
            // A second press still reports two fish, and the pins below stay two, not four.
            Assert.Equal("2 fish marked on the map for a minute.", Content.Press("Read the water"));
            Assert.Equal(new[] { "Fish1", "Fish2" }, Minimap.instance.m_pins.Select(pin => pin.m_name));
            // Pins expire only when the plugin's Update sees enough time passed: still there at 59
            // s, gone at 61 s.
            Time.time += 59f;
            Game.s_bepInEx.SendMessage("Update");
            Assert.Equal(2, Minimap.instance.m_pins.Count);
            Time.time += 2f;
            Game.s_bepInEx.SendMessage("Update");
            Assert.Empty(Minimap.instance.m_pins);
        }

        [Fact]
        public void CastPerksTuneOnlyTheLocalPlayersFloat()
        {
            var p = Game.Start(55, Minigame.Mode.Hooked);
            var f = Game.AddFish("Fish1", 0, 2f, 10f);
            var ff = Game.Cast(p, f);
            // Level 55 in Hooked mode scales the float's defaults: pull 10 to 7, hold 1 to 0.7,
            // max-skill hold 0.2 to 0.14, distances 30 and 40 to 45 and 60, range 10 to 15.
            Assert.Equal(new[] { 7f, 0.7f, 0.14f, 45f, 60f, 15f },
                new[] { ff.m_pullStaminaUse, ff.m_hookedStaminaPerSec, ff.m_hookedStaminaPerSecMaxSkill, ff.m_maxDistance, ff.m_breakDistance, ff.m_range }.Select(x => (float)System.Math.Round(x, 3)));
            // below Strong line and Boat angler; the Draravo fight holds the fish for free (HoldStaminaFactor 0)
            p.m_skillLevels[Skills.SkillType.Fishing] = 34;
            Minigame.ModeSetting.Value = Minigame.Mode.Draravo;
            ff = Game.Cast(p, f);
            Assert.Equal(new[] { 10f, 0f, 30f }, new[] { ff.m_pullStaminaUse, ff.m_hookedStaminaPerSec, ff.m_maxDistance });
            // A player other than m_localPlayer keeps the default hold stamina of 1.
            Assert.Equal(1f, Game.Cast(new GameObject("Other").AddComponent<Player>(), f).m_hookedStaminaPerSec);
        }

        [Fact]
        public void LandingPerksAddAStarAndASecondFishForTheLocalPlayerOnly()
        {
            var p = Game.Start(100, Minigame.Mode.Hooked);
            Plugin.BigChance.Value = Plugin.MasterDoubleChance.Value = 1f;
            var f = Game.AddFish("Fish1", 0, 2f, 5f);
            // Zero slots makes AddItem fail, so the perks must not act until the retry succeeds:
            // two items, not more.
            p.GetInventory().m_slots = 0; // full: the pickup fails, the game tries again
            Assert.False(f.Pickup(p));
            p.GetInventory().m_slots = 32;
            Assert.True(f.Pickup(p));
            // The original rises from quality 1 to 2 and the second fish matches it.
            Assert.Equal(new[] { 2, 2 }, p.GetInventory().GetAllItems().Select(i => i.m_quality));
            Assert.Contains("Big catch!", Game.Said);
            Assert.Contains("Double catch: a second Fish1.", Game.Said);
            var other = new GameObject("Other").AddComponent<Player>();
            Assert.True(Game.AddFish("Fish1", 0, 2f, 5f).Pickup(other));
            // The other player's fish keeps quality 1 and gets no second fish.
            Assert.Equal(new[] { 1 }, other.GetInventory().GetAllItems().Select(i => i.m_quality));
        }

        [Fact]
        public void APerfectDraravoCatchIsASizeBiggerAndRefreshesThePlayer()
        {
            var p = Game.Start(20);
            var f = Game.AddFish("Fish1", 1, 2f, 5f);
            Game.Step(Game.Hook(p, f), f, false);
            // Stamina is set low so the refresh to 60 can be seen.
            p.m_stamina = 10f;
            p.GetInventory().m_slots = 0;
            Assert.False(f.Pickup(p));
            p.GetInventory().m_slots = 32;
            Assert.True(f.Pickup(p));
            // One star means quality 2; the perfect catch makes it 3.
            Assert.Equal(3, f.m_itemDrop.m_itemData.m_quality);
            Assert.Equal(60f, p.m_stamina, 3);
            Assert.Equal(2f + 3f, p.m_skillExperience[Skills.SkillType.Fishing], 3); // the perfect catch, then by size
            Assert.Contains("Perfect catch! The Fish1 is a size bigger.", Game.Said);
        }

        [Fact]
        public void HookedSessionsAreTunedByTheLevelCurves()
        {
            var p = Game.Start(100, Minigame.Mode.Hooked);
            var f = Game.AddFish("Fish5", 1, 5f, 5f);
            var ff = Game.Hook(p, f);
            Plugin.SteadyLevel.Value = 101; // below Steady hands: left as Hooked made it
            FishingSession.Start(ff, f);
            var raw = FishingSession.Active;
            Plugin.SteadyLevel.Value = 10;
            FishingSession.Start(ff, f);
            var s = FishingSession.Active;
            // For hook force 5 and one star, Hooked's base difficulty is max(5, 40 + 10) = 50,
            // tuned to 20.
            Assert.Equal(raw.baseDifficulty * 0.4f, s.baseDifficulty, 3);
            Assert.Equal(raw.Bar.Difficulty * 0.4f, s.Bar.Difficulty, 3);
            Assert.Equal(raw.Bar.WanderScale * 0.4f, s.Bar.WanderScale, 3);
            // Raw height is 96 + 100 × 1.6 = 256; BarCurve gives 96 at level 100, so 352.
            Assert.Equal(raw.Bar.BarHeight + 96f, s.Bar.BarHeight, 3);
            // Raw escape is 1 + 0.5 + 0.5 = 2, tuned to 0.4.
            Assert.Equal(raw.preset.Escape * 0.2f, s.preset.Escape, 3);
            Plugin.BarCurve.Value = "0:0, 100:1000";
            FishingSession.Start(ff, f);
            // A curve value of 1000 is held to 90% of the 568 track, 511.2.
            Assert.Equal(BobberBar.TrackHeight * 0.9f, FishingSession.Active.Bar.BarHeight, 3);
            Minigame.ModeSetting.Value = Minigame.Mode.Draravo;
            var last = FishingSession.Active;
            FishingSession.Start(ff, f);
            // In Draravo mode Start leaves Active as it was, which is how Program's HookedBite
            // tells that no session came.
            Assert.Same(last, FishingSession.Active);
        }

        [Fact]
        public void TheDraravoFightLandsAFishForAPlayerWhoReadsThePanel()
        {
            var p = Game.Start(20);
            var f = Game.AddFish("Fish1", 0, 2f, 8f);
            var ff = Game.Hook(p, f);
            // With wanted null, StepUntil returns true only if the float is destroyed within the
            // 120 seconds.
            Assert.True(Game.StepUntil(ff, f, s => s.Contains("REEL") || s.Contains("LAND IT"), null, 120f));
            Assert.Single(p.GetInventory().GetAllItems());
            Assert.Contains("Perfect catch!", Game.Said);
        }

        [Fact]
        public void ThePanelSaysWhatToDoAndTheStyleFromDoubleCatchLevel()
        {
            var p = Game.Start(30);
            var f = Game.AddFish("Fish1", 0, 2f, 5f);
            var ff = Game.Hook(p, f);
            // The fish is 5 m out, and at level 30 the panel adds the style line.
            Assert.Equal(new[] { "Fish1", "REEL", "run 0 of 2", "hold Pull (Mouse 2)", "Calm: long rests, short runs", "LINE", "unmarked - a perfect catch so far", "CATCH", "5 m", "STAMINA" },
                Game.Step(ff, f, false));
            // Pull is never held; a hooked fish starts its own run after 5 seconds, announced by
            // GET READY and then HOLD! with the hooked sound.
            Assert.True(Game.StepUntil(ff, f, s => false, "GET READY", 20f));
            Assert.True(Game.StepUntil(ff, f, s => false, "HOLD!", 2f));
            Assert.Contains("sound: sfx_fishingfloat_hooked", Game.Said);
            // Pickup unhooks the fish and removes it from Fish.Instances before the next Start.
            f.Pickup(p);
            p = Game.Start(29);
            f = Game.AddFish("Fish1", 0, 2f, 5f);
            // At level 29 the style line is missing, so it begins at 30.
            Assert.DoesNotContain("Calm: long rests, short runs", Game.Step(Game.Hook(p, f), f, false));
            f.Pickup(p);
        }

        [Fact]
        public void TheFishFinderListsTheFishInRangeThenTheNibbler()
        {
            var p = Game.Start(10);
            Game.AddFish("Fish1", 1, 2f, 5f);
            var f = Game.AddFish("Fish1", 1, 2f, 14f);
            Game.AddFish("Fish2", 0, 2f, 16f);
            // At level 10 the finder reaches 15 m: the two one-star Fish1 at 5 m and 14 m merge as
            // ×2, and Fish2 at 16 m is left out.
            Assert.Equal(new[] { "FISH FINDER  15 m", "Fish1 ★ ×2  ·  Fishing bait" }, Game.Look());
            Game.Cast(p, f).m_nibbler = f;
            // Once the float has a nibbler, the panel shows only that fish.
            Assert.Equal(new[] { "Fish1 ★ is nibbling..." }, Game.Look());
        }
    }
}
