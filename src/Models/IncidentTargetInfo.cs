/*
 * Data holders that describe what one target offers. Each group holds one comp's incidents along
 * with the comp's controllable and remote-controlled flags, its MTB in days and its next fire
 * tick.
 */
using RimWorld;

namespace RimWorldRemoteStoryteller.Models;

public class IncidentTargetInfo
{
    public IIncidentTarget Target { get; set; } = null!;

    public IncidentGroupInfo[]? IncidentGroups { get; set; }
}

/// <summary>
/// The incidents that one comp offers on one target.
/// </summary>
public class IncidentGroupInfo
{
    public StorytellerCompInfo Comp { get; set; } = null!;

    public bool Controllable { get; set; }

    public bool RemoteControlled { get; set; }

    public float MtbDays { get; set; }

    public FireableIncidentInfo[] Incidents { get; set; } = null!;

    public int NextFireTick { get; set; }
}
