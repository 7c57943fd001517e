using RimWorld;

namespace RimWorldRemoteStoryteller.Models;

/// <summary>
/// Equal by IncidentDef, so that a list of them can be made distinct per incident.
/// </summary>
public class IncidentInfo
{
    public IncidentDef IncidentDef { get; set; } = null!;

    public float? Impact { get; set; }

    public override bool Equals(object? obj) => obj is IncidentInfo other && other.IncidentDef == IncidentDef;

    public override int GetHashCode() => IncidentDef?.GetHashCode() ?? 0;
}
