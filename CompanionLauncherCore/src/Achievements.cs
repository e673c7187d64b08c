/*
 * Immutable records for achievement data: each entry carries a target, a progress count and an
 * UnlockedAt value, and a snapshot groups entries under one title.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace Companion.Launcher.Core;

public sealed record AchievementEntry(
    string Id,
    string Title,
    string Description,
    uint Target,
    uint Progress,
    ulong UnlockedAt);

/// <summary>One titled set of achievements.</summary>
public sealed record AchievementSnapshot(
    string Title,
    IReadOnlyList<AchievementEntry> Entries);
