// Replacement for the Hooked mod's fishing session: when a fish bites, a new session works out the fish's
// difficulty and the player's catch bar. Only what WeldaVex reads; Hooked's minigame itself is not here.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Hooked.Fishing
{
    public struct DifficultyTuning
    {
        public float Escape; // how hard the fish thrashes to get off
    }

    public class BobberBar
    {
        public static float MinDifficulty = 5f;
        public static float TrackHeight = 568f;

        public float Difficulty, BarHeight, WanderScale;
    }

    public class FishingSession
    {
        public static FishingSession Active { get; private set; }

        public BobberBar Bar;
        public Player player;
        public DifficultyTuning preset;
        public float SkillLevel, baseDifficulty;

        // A bite: the fish's pull and size set the difficulty, the player's Fishing skill the bar.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start(FishingFloat ff, Fish fish)
        {
            var s = new FishingSession { player = ff.GetOwner() as Player };
            int stars = fish.m_itemDrop != null ? Mathf.Max(0, fish.m_itemDrop.m_itemData.m_quality - 1) : 0;
            s.SkillLevel = s.player != null ? s.player.GetSkillLevel(Skills.SkillType.Fishing) : 0f;
            s.baseDifficulty = Mathf.Max(BobberBar.MinDifficulty, fish.m_hookForce * 8f + stars * 10f);
            s.Bar = new BobberBar
            {
                Difficulty = s.baseDifficulty,
                BarHeight = Mathf.Min(96f + s.SkillLevel * 1.6f, BobberBar.TrackHeight),
                WanderScale = 1f + fish.m_hookForce * 0.1f
            };
            s.preset = new DifficultyTuning { Escape = 1f + stars * 0.5f + fish.m_hookForce * 0.1f };
            Active = s;
        }
    }
}
