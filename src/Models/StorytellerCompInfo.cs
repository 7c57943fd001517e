using System;
using RimWorld;

namespace RimWorldRemoteStoryteller.Models;

/// <summary>
/// One storyteller comp as the mod tracks it: either its categories or its fixed incident is set.
/// </summary>
public class StorytellerCompInfo
{
    public StorytellerComp Comp { get; set; } = null!;

    public string Id { get; set; } = null!;

    public IncidentCategoryEntry[]? Categories { get; set; }

    public IncidentInfo? Incident { get; set; }

    public Func<IIncidentTarget, float> GetMtbDays { get; set; } = null!;
}
