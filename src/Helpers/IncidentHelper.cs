using System.Linq;
using RimWorld;
using RimWorldRemoteStoryteller.Defs;
using Verse;

namespace RimWorldRemoteStoryteller.Helpers;

static class IncidentHelper
{
    /// <summary>
    /// The target's tags must pass the comp's tag lists, and the incident must target one of them.
    /// </summary>
    public static bool IsIncidentAllowed(IncidentDef incident, StorytellerCompProperties props, IIncidentTarget target)
    {
        var tags = target.IncidentTargetTags().ToList();
        if (props.disallowedTargetTags != null && tags.Any(props.disallowedTargetTags.Contains))
            return false;
        if (props.allowedTargetTags != null && !tags.Any(props.allowedTargetTags.Contains))
            return false;
        return incident.targetTags != null && tags.Any(incident.targetTags.Contains);
    }

    /// <summary>
    /// Quest incidents are handed out by the game's quests, so they are not offered for remote control.
    /// </summary>
    public static bool IsRemoteControllable(IncidentCategoryDef category) => category.defName != "GiveQuest";

    public static bool IsRemoteControllable(IncidentDef incident) => IsRemoteControllable(incident.category);

    /// <summary>
    /// The impact item that names the incident, else its letter, else its category; null when none does.
    /// </summary>
    public static float? GetIncidentImpact(IncidentDef incident)
    {
        var items = DefDatabase<IncidentImpactDef>.AllDefs.Where(d => d.items != null).SelectMany(d => d.items!).ToList();
        var letter = incident.letterDef ?? LetterDefCodeScanner.GetLetterDef(incident);
        var item = items.FirstOrDefault(i => i.incident == incident)
                   ?? items.FirstOrDefault(i => i.letter != null && i.letter == letter)
                   ?? items.FirstOrDefault(i => i.category != null && i.category == incident.category);
        return item?.impact;
    }
}
