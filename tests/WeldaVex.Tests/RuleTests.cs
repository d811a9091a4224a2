// The rules, branches and error paths that the jobs rest on.
using DraravoProfessions;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CurveDrawsStraightLinesBetweenItsPointsAndHoldsItsEnds()
        {
            const string c = "30:0.75, 0:1.0, 10:0.9";
            // With the points sorted as 0:1.0, 10:0.9 and 30:0.75, an input of 20 lies halfway
            // between 10 and 30, so the result is 0.9 + (0.75 - 0.9) * 0.5 = 0.825. Inputs below 0
            // or above 30 hold the end values.
            Assert.Equal(0.825f, Plugin.Curve(c, 20f, -1f), 4);
            Assert.Equal(1f, Plugin.Curve(c, -5f, -1f));
            Assert.Equal(0.75f, Plugin.Curve(c, 99f, -1f));
            // Each malformed pair is dropped and only 10:2 is left, so that single point answers
            // for every input, including 0.
            Assert.Equal(2f, Plugin.Curve("x:1, 5:, :3, 10:2", 0f, -1f));
            // When no pair parses, or the text is null, the given default of -1 comes back.
            Assert.Equal(-1f, Plugin.Curve("none", 5f, -1f));
            Assert.Equal(-1f, Plugin.Curve(null, 5f, -1f));
        }

        [Fact]
        public void TheFishLogReadsItsSavedTextAndSkipsBrokenParts()
        {
            var p = Game.Start(0);
            // Only the Pike entry shows up in the output. The bare word, the Perch entry with a
            // non-numeric field and the three-field Cod entry are left out of both the species
            // line and the totals.
            p.m_customData["vf_log"] = "Pike|2|3|1;broken;Perch|x|1|0;Cod|1|1";
            Assert.Equal("Pike: 2 caught, best ★★, 1 perfect\n\n1 species, 2 fish, 1 perfect catches.", Content.Press("Fish log"));
            p.m_customData["vf_log"] = "";
            Assert.StartsWith("Your fish log is empty.", Content.Press("Fish log"));
            // With no local player the log reports that state rather than reading any data.
            Player.m_localPlayer = null;
            Assert.Equal("Not in game.", Content.Press("Fish log"));
        }

        [Theory]
        [InlineData(29, 0, new[] { 1 })]    // below Double catch: one fish as it was
        [InlineData(44, 0, new[] { 1, 1 })] // Double catch, below Big catch
        [InlineData(45, 3, new[] { 4, 4 })] // Big catch stops at the best quality
        [InlineData(100, 0, new[] { 2 })]   // Master angler's chance (0 here) stands for Double catch's
        public void LandingPerksWaitForTheirLevels(float level, int stars, int[] qualities)
        {
            var p = Game.Start(level, Minigame.Mode.Hooked);
            // Both chances are set to 1 so that only the level decides whether a perk fires. The
            // chained assignment gives DoubleChance the value first, then BigChance.
            Plugin.BigChance.Value = Plugin.DoubleChance.Value = 1f;
            Assert.True(Game.AddFish("Fish1", stars, 2f, 5f).Pickup(p));
            // Each inventory stack adds one quality to the list, so a Double catch shows up as a
            // second entry.
            Assert.Equal(qualities, p.GetInventory().GetAllItems().ConvertAll(i => i.m_quality));
        }

        [Theory]
        [InlineData(2, 1, "Sloppy catch - you pulled on red 2 times. The Fish1 lost a star.")]
        [InlineData(1, 2, "Clean catch - one slip, the Fish1 keeps its size.")]
        public void PullingOnRedMarksTheCatch(int cracks, int quality, string note)
        {
            var p = Game.Start(0);
            var f = Game.AddFish("Fish1", 1, 2f, 20f);
            var ff = Game.Hook(p, f);
            // The lambda gets the shown text and answers true only when it holds HOLD!. The step
            // loop runs until the crack count named here appears or 60 seconds pass.
            Assert.True(Game.StepUntil(ff, f, s => s.Contains("HOLD!"), cracks + " of 4 cracks", 60f));
            Assert.True(f.Pickup(p));
            // The fish starts at one star, which is quality 2. Two cracks drop it to 1, while a
            // single crack keeps it at 2.
            Assert.Equal(quality, f.m_itemDrop.m_itemData.m_quality);
            Assert.Contains(note, Game.Said);
        }

        [Fact]
        public void EnoughCracksSnapTheLine()
        {
            var p = Game.Start(0);
            // The stamina is raised high so that the fight does not stop for lack of stamina, as
            // it does in EmptyStaminaKeepsTheFishOn, before the cracks snap the line.
            p.m_maxStamina = p.m_stamina = 10000f;
            var f = Game.AddFish("Fish3", 3, 8f, 20f);
            var ff = Game.Hook(p, f);
            Assert.True(Game.StepUntil(ff, f, s => true, null, 120f));
            Assert.False(f.IsHooked());
            Assert.Empty(p.GetInventory().GetAllItems());
            Assert.Contains("It got away, but you learned from the fight.", Game.Said);
            // A lost fish still leaves Fishing experience above zero.
            Assert.True(p.m_skillExperience[Skills.SkillType.Fishing] > 0f);
        }

        [Theory]
        [InlineData(0f, 6f)]
        [InlineData(10f, 3f)] // from Steady hands, in half the time
        public void ACrackHealsAfterCleanTime(float level, float seconds)
        {
            var p = Game.Start(level);
            var f = Game.AddFish("Fish1", 1, 2f, 20f);
            var ff = Game.Hook(p, f);
            Assert.True(Game.StepUntil(ff, f, s => s.Contains("HOLD!"), "1 of 4 cracks", 60f));
            // The crack must not have healed 0.1 seconds before the expected time. The next 0.2
            // seconds then cover the healing moment, so the timing is pinned to within 0.1 seconds
            // on each side.
            Assert.False(Game.StepUntil(ff, f, s => false, "0 of 4 cracks", seconds - 0.1f));
            Assert.True(Game.StepUntil(ff, f, s => false, "0 of 4 cracks", 0.2f));
            f.Pickup(p);
        }

        [Theory]
        [InlineData("Fish8", 0, 2f, "Sinker: dives hard, hold until it stops", "run 0 of 2")]
        [InlineData("Bass", 0, 1f, "Calm: long rests, short runs", "run 0 of 1")]
        [InlineData("Bass", 0, 3f, "Darter: quick runs and fake-outs", "run 0 of 2")]
        [InlineData("Bass", 0, 5f, "Erratic: runs without much warning", "run 0 of 2")]
        [InlineData("Bass", 3, 16f, "Long runs: hold steady, it will tire", "run 0 of 4")]
        public void FishStyleAndDifficultyComeFromThePrefabOrTheHookForce(string prefab, int stars, float hookForce, string style, string runs)
        {
            var p = Game.Start(30);
            var f = Game.AddFish(prefab, stars, hookForce, 5f);
            // Fish8 gets its style from the prefab, while the Bass rows change only hook force and
            // stars. With them the style and the number of runs change.
            var shown = Game.Step(Game.Hook(p, f), f, false);
            Assert.Contains(style, shown);
            Assert.Contains(runs, shown);
            f.Pickup(p);
        }

        [Fact]
        public void TheFishRunsOnlyWhenTheFightSaysSoAndTheLineSlowsOnRed()
        {
            var p = Game.Start(20);
            var f = Game.AddFish("Fish1", 0, 2f, 8f);
            var ff = Game.Hook(p, f);
            Game.Step(ff, f, false);
            // Before the fight calls for a run, Escape leaves the escape timer at zero.
            f.Escape();
            Assert.Equal(0f, f.m_escapeTime);
            Assert.True(Game.StepUntil(ff, f, s => false, "HOLD!", 20f));
            Assert.True(f.m_escapeTime > 0f);
            // While HOLD! is shown the line reels at 0.05.
            Assert.Equal(0.05f, ff.m_pullLineSpeed, 4);
            f.Pickup(p);
            // In Hooked mode no fight gates the fish, so Escape sets the timer at once.
            p = Game.Start(20, Minigame.Mode.Hooked);
            f = Game.AddFish("Fish1", 0, 2f, 8f);
            Game.Hook(p, f);
            f.Escape();
            Assert.True(f.m_escapeTime > 0f);
        }

        [Fact]
        public void EmptyStaminaKeepsTheFishOn()
        {
            var p = Game.Start(20);
            var f = Game.AddFish("Fish1", 0, 2f, 8f);
            var ff = Game.Hook(p, f);
            // With 0.5 stamina the prompt turns to BREATHE within 0.1 seconds. It does not return
            // to REEL within 2 seconds, and the fish stays hooked.
            p.m_stamina = 0.5f;
            Assert.True(Game.StepUntil(ff, f, s => true, "BREATHE", 0.1f));
            Assert.False(Game.StepUntil(ff, f, s => true, "REEL", 2f));
            Assert.True(f.IsHooked());
            f.Pickup(p);
        }

        [Fact]
        public void ABigOneBitesAtNightAndLandsAStarBigger()
        {
            var p = Game.Start(20);
            EnvMan.s_night = true;
            var f = Game.AddFish("Fish1", 0, 2f, 5f);
            Assert.Contains("run 0 of 2  •  big one", Game.Step(Game.Hook(p, f), f, false));
            Assert.Contains("A big one!", Game.Said);
            Assert.True(f.Pickup(p));
            Assert.Equal(3, f.m_itemDrop.m_itemData.m_quality); // the big one, then the perfect catch
        }

        [Fact]
        public void TheFishFinderNeedsTheLevelARodAndTheDraravoMode()
        {
            // Level 9, no rod in hand and Hooked mode each leave the finder silent. Only level 10
            // with a rod in Draravo mode shows it.
            Game.Start(9);
            Game.AddFish("Fish1", 0, 2f, 5f);
            Assert.Empty(Game.Look());
            Game.Start(10).m_rightItem = null;
            Game.AddFish("Fish1", 0, 2f, 5f);
            Assert.Empty(Game.Look());
            Game.Start(10, Minigame.Mode.Hooked);
            Game.AddFish("Fish1", 0, 2f, 5f);
            Assert.Empty(Game.Look());
            Game.Start(10);
            // Placed with 16 as its last argument, the fish falls outside the 15 m range, so the
            // finder shows but reports nothing.
            Game.AddFish("Fish1", 0, 2f, 16f);
            Assert.Equal(new[] { "FISH FINDER  15 m", "nothing within 15 m" }, Game.Look());
        }
    }
}
