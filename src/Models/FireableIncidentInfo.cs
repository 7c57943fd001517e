using RimWorld;

namespace RimWorldRemoteStoryteller.Models;

/// <summary>
/// One incident of one comp on one target, as it can be fired remotely.
/// </summary>
public class FireableIncidentInfo
{
    public string Id { get; set; } = null!;

    public IIncidentTarget Target { get; set; } = null!;

    public StorytellerCompInfo Comp { get; set; } = null!;

    public IncidentDef IncidentDef { get; set; } = null!;

    public float? Impact { get; set; }

    public int LastFire { get; set; }

    public bool CanFire { get; set; }
}
