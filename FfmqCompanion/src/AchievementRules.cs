/*
 * Decides whether enabled mod features stop achievements from counting and builds the message
 * shown when they do. The Rules table lists known package and feature pairs with a blocking flag
 * and reason. Blocks answers for one pair, and Reason scans a whole enabled list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Companion.Launcher;
using Companion.Launcher.Input;
using Companion.Launcher.RetroAchievements;
using Companion.Launcher.Windows;

public static class AchievementRules
{
    public sealed record Rule(string Package, string Feature, bool Blocks, string? Reason);

    public static readonly IReadOnlyList<Rule> Rules = new Rule[]
    {
        new("ffmq.gameplay", "rewards", true, "Battle rewards is on"),
        new("ffmq.gameplay", "difficulty", true, "Difficulty is on"),
        new("ffmq.gameplay", "no_white_on_enemies", true, "No white magic on enemies is on"),
        new("ffmq.gameplay", "battle_speed", false, null),
        new("ffmq.fixes", "life_undead", true, "Life kills undead is on"),
        new("ffmq.fixes", "silence", true, "Silence works is on"),
        new("ffmq.fixes", "pazuzu_floor6", true, "Pazuzu stays on floor 6 is on"),
        new("ffmq.cheats", "hp", true, "A cheat is on"),
        new("ffmq.cheats", "charges", true, "A cheat is on"),
        new("ffmq.cheats", "gold", true, "A cheat is on"),
        new("ffmq.music", "tracks", false, null),
        new("ffmq", "widescreen", false, null),
        new("snesrecomp.diagnostics.coverage", "capture", false, null)
    };

    public static bool Blocks(string package, string feature)
    {
        // Any package ending in ".cheats" blocks, whether or not its feature is listed.
        if (package.EndsWith(".cheats", StringComparison.Ordinal)) return true;
        var rule = Rules.FirstOrDefault(rule => rule.Package == package && rule.Feature == feature);
        // A pair missing from Rules counts as blocking, so ("ffmq.music", "volume") blocks while
        // ("ffmq.music", "tracks") does not.
        return rule is null || rule.Blocks;
    }

    public static string? Reason(IEnumerable<(string? Package, string Feature, string? Option)> enabled)
    {
        var current = enabled.ToList();
        // Listed blocking rules are checked first, in table order, so the first matching rule's
        // reason wins over the generic fallback below.
        foreach (var rule in Rules.Where(rule => rule.Blocks))
            if (current.Any(item => item.Package == rule.Package && item.Feature == rule.Feature))
                return rule.Reason ?? "A mod that changes the game is on";
        // This catches enabled items that block through Blocks without a blocking row, such as
        // unlisted features; a null package never matches.
        var block = current.FirstOrDefault(item => item.Package is not null && Blocks(item.Package, item.Feature));
        // With no match, FirstOrDefault yields the default tuple, whose null Package gives a null
        // result.
        return block.Package is null ? null : $"{block.Option} is on";
    }
}
