// Replacement for the Draravo Professions mod: the ladders that professions register, the local player's
// level in each (the game skill of the same name), notes to the player, and the Professions window's buttons.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DraravoProfessions
{
    public static class Api
    {
        public sealed class Perk
        {
            public readonly int m_level;
            public readonly string m_name, m_description;
            public Perk(int level, string name, string description) { m_level = level; m_name = name; m_description = description; }
        }

        internal sealed class Ladder
        {
            public string m_source, m_description;
            public Perk[] m_perks;
        }

        internal static readonly Dictionary<string, Ladder> s_ladders = new Dictionary<string, Ladder>();

        public static void RegisterLadder(string profession, string source, string description, params Perk[] perks) =>
            s_ladders[profession] = new Ladder { m_source = source, m_description = description, m_perks = perks };

        public static int PerkLevel(string profession) =>
            Player.m_localPlayer != null && s_ladders.ContainsKey(profession) && Enum.TryParse(profession, out Skills.SkillType skill)
                ? Mathf.FloorToInt(Player.m_localPlayer.GetSkillLevel(skill)) : 0;

        public static bool Active => Player.m_localPlayer != null && s_ladders.Count > 0;

        public static void Note(string text)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
        }
    }

    public static class Content
    {
        private sealed class Button
        {
            public string m_profession, m_label;
            public int m_level;
            public Func<string> m_action;
        }

        private static readonly List<Button> s_buttons = new List<Button>();

        public static void AddAction(string profession, int level, string label, Func<string> action) =>
            s_buttons.Add(new Button { m_profession = profession, m_level = level, m_label = label, m_action = action });

        // The Professions window: each ladder at the player's level, its perks unlocked or not, and its buttons.
        public static string Window()
        {
            var sb = new StringBuilder();
            foreach (var kv in Api.s_ladders)
            {
                int level = Api.PerkLevel(kv.Key);
                sb.Append(kv.Key).Append(" level ").Append(level).Append(" (").Append(kv.Value.m_source).Append(")\n")
                  .Append(kv.Value.m_description).Append('\n');
                foreach (var p in kv.Value.m_perks)
                    sb.Append(level >= p.m_level ? "  [x] " : "  [ ] ").Append(p.m_level).Append(' ').Append(p.m_name).Append(": ").Append(p.m_description).Append('\n');
                foreach (var b in s_buttons)
                    if (b.m_profession == kv.Key) sb.Append("  <").Append(b.m_label).Append("> from level ").Append(b.m_level).Append('\n');
            }
            return sb.ToString();
        }

        // A press runs the button's action once the player's level in its profession reaches the button's.
        public static string Press(string label)
        {
            foreach (var b in s_buttons)
                if (b.m_label == label)
                    return Api.PerkLevel(b.m_profession) >= b.m_level ? b.m_action() : "Needs " + b.m_profession + " level " + b.m_level + ".";
            return "No button " + label + ".";
        }
    }
}
