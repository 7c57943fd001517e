/*
 * Turns the current storyteller's comps into StorytellerCompInfo records and derives per-target
 * incident data from them. ReadComps recognises five comp types. Each gets either a single
 * incident or weighted categories, a function giving its MTB in days for a target, and a hashed
 * id; other comp types are left out. ReadComps must run first: GetIncidentTargetInfo returns null
 * until then, and GetUniqueIncidents reads Comps. Results sit in static properties shared by every
 * caller.
 */
using RimWorld;
using RimWorldRemoteStoryteller.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorldRemoteStoryteller.Helpers;

static class StorytellerReader
{
    /// <summary>
    /// Replaced wholesale on each ReadComps; null before the first call.
    /// </summary>
    public static StorytellerCompInfo[] Comps { get; private set; } = null!;

    public static IncidentInfo[] UniqueIncidents { get; private set; } = null!;

    public static StorytellerCompInfo[] ReadComps()
    {
        var comps = new List<StorytellerCompInfo>();
        foreach (var c in Find.Storyteller.storytellerComps)
        {
            if (c is StorytellerComp_CategoryMTB categoryMtbComp)
            {
                var props = (StorytellerCompProperties_CategoryMTB)categoryMtbComp.props;
                // Category MTB comps cover one category at the fixed MTB from their properties.
                var info = new StorytellerCompInfo
                {
                    Comp = c,
                    Categories = new[] { new IncidentCategoryEntry() { category = props.category, weight = 1.0f } },
                    GetMtbDays = _ => props.mtbDays
                };
                AssignCompId(info);
                comps.Add(info);
            }
            else if (c is StorytellerComp_Disease diseaseComp)
            {
                var props = (StorytellerCompProperties_Disease)diseaseComp.props;
                var info = new StorytellerCompInfo
                {
                    Comp = c,
                    Categories = new[] { new IncidentCategoryEntry() { 
                        category = props.category, weight = 1.0f } },
                    GetMtbDays = target => Find.WorldGrid[target.Tile].biome.diseaseMtbDays * Find.Storyteller.difficulty.diseaseIntervalFactor,
                };
                AssignCompId(info);
                comps.Add(info);
            }
            else if (c is StorytellerComp_OnOffCycle onOffCycleComp)
            {
                var props = (StorytellerCompProperties_OnOffCycle)onOffCycleComp.props;
                var info = new StorytellerCompInfo
                {
                    Comp = c,
                    GetMtbDays = target =>
                    {
                        // Each curve that is set multiplies the accept fraction, which then
                        // stretches the cycle's average spacing.
                        var acceptFraction = 1f;
                        if (props.acceptFractionByDaysPassedCurve != null)
                        {
                            acceptFraction *= props.acceptFractionByDaysPassedCurve.Evaluate(GenDate.DaysPassedSinceSettleFloat);
                        }
                        if (props.acceptPercentFactorPerThreatPointsCurve != null)
                        {
                            acceptFraction *= props.acceptPercentFactorPerThreatPointsCurve.Evaluate(StorytellerUtility.DefaultThreatPointsNow(target));
                        }
                        if (props.acceptPercentFactorPerProgressScoreCurve != null)
                        {
                            acceptFraction *= props.acceptPercentFactorPerProgressScoreCurve.Evaluate(StorytellerUtility.GetProgressScore(target));
                        }
                        // Zero acceptance is reported as -1, which the trackers turn into a -1
                        // next fire tick.
                        if (acceptFraction == 0f)
                            return -1;

                        var totalDays = props.onDays + props.offDays;
                        var avgIncidents = props.numIncidentsRange.Average;
                        // Example: 5 on days, 10 off days and an incident range of 1 to 3 (average
                        // 2) give 7.5 days; an accept fraction of 0.5 turns that into 15.
                        var mtbDays = totalDays / avgIncidents;
                        return mtbDays / acceptFraction;
                    }
                };
                // Incident or Categories must be set before AssignCompId, which reads them to
                // build the id.
                if (props.incident == null)
                {
                    info.Categories = new[] { new IncidentCategoryEntry() { category = props.IncidentCategory, weight = 1.0f } };
                }
                else
                {
                    info.Incident = GetIncidentInfo(props.incident);
                }
                AssignCompId(info);
                comps.Add(info);
            }
            else if (c is StorytellerComp_RandomMain randomMainComp)
            {
                var props = (StorytellerCompProperties_RandomMain)randomMainComp.props;
                var info = new StorytellerCompInfo
                {
                    Comp = c,
                    Categories = props.categoryWeights.ToArray(),
                    GetMtbDays = target =>
                    {
                        return props.mtbDays;
                    }
                };
                AssignCompId(info);
                comps.Add(info);
            }
            else if (c is StorytellerComp_ShipChunkDrop shipChunkDropComp)
            {
                var props = (StorytellerCompProperties_ShipChunkDrop)shipChunkDropComp.props;
                var info = new StorytellerCompInfo
                {
                    Comp = c,
                    Incident = GetIncidentInfo(IncidentDefOf.ShipChunkDrop),
                    GetMtbDays = _ => ShipDropChunkCompHelper.ShipChunkDropMTBDays()
                };
                AssignCompId(info);
                comps.Add(info);
            }
        }

        Comps = comps.ToArray();
        return Comps;
    }

    private static void AssignCompId(StorytellerCompInfo comp)
    {
        // The id text is the type name, each allowed tag, each disallowed tag with a leading '!',
        // then the incident's defName or each category. A CategoryMTB comp with allowed tag T and
        // category C gives "StorytellerComp_CategoryMTB:T:C:". Comps of the same type with the
        // same tags and incidents get the same id.
        var str = new System.Text.StringBuilder();
        str.Append(comp.Comp.GetType().Name);
        str.Append(":");
        if (comp.Comp.props.allowedTargetTags != null)
        {
            foreach (var tag in comp.Comp.props.allowedTargetTags)
            {
                str.Append(tag.defName + ":");
            }
        }
        if (comp.Comp.props.disallowedTargetTags != null)
        {
            foreach (var tag in comp.Comp.props.disallowedTargetTags)
            {
                str.Append("!" + tag.defName + ":");
            }
        }

        if (comp.Incident != null)
        {
            str.Append(comp.Incident.IncidentDef.defName);
        }
        else
        {
            foreach (var category in comp.Categories)
            {
                str.Append(category.category.defName + ":");
            }
        }

        comp.Id = HashHelper.Hash(str.ToString());
    }

    public static IncidentInfo[] GetUniqueIncidents()
    {
        // Flattens every comp's incidents, and Distinct drops repeats by IncidentInfo's own
        // equality; Comps must already be read.
        UniqueIncidents = Comps.SelectMany(GetIncidentsForComp).Distinct().ToArray();

        return UniqueIncidents;
    }

    public static IncidentInfo[] GetIncidentsForComp(StorytellerCompInfo comp)
    {
        if (comp.Incident != null)
            return new[] { comp.Incident };
            
        // Matches categories by defName and ignores target tags, unlike GetIncidentTargetInfo,
        // which compares category references and checks IsIncidentAllowed.
        var categories = comp.Categories.Select(c => c.category.defName).ToArray();
        return Verse.DefDatabase<IncidentDef>.AllDefsListForReading.Where(i =>
            categories.Contains(i.category.defName)).Select(GetIncidentInfo).ToArray();
    }

    /// <param name="incident">The IncidentDef</param>
    public static IncidentInfo GetIncidentInfo(IncidentDef incident) => new()
    {
        IncidentDef = incident,
        Impact = IncidentHelper.GetIncidentImpact(incident),
    };

    public static FireableIncidentInfo GetFireableIncidentInfo(IIncidentTarget target, StorytellerCompInfo comp, IncidentDef incident) => new()
    {
        Id = HashHelper.Hash($"{target.GetUniqueLoadID()}:{comp.Id}:{incident.defName}"),
        Target = target,
        Comp = comp,
        IncidentDef = incident,
        Impact = IncidentHelper.GetIncidentImpact(incident),
    };

    /// <summary>
    /// Same id as the overload above, but reuses the impact already stored in the IncidentInfo.
    /// </summary>
    public static FireableIncidentInfo GetFireableIncidentInfo(IIncidentTarget target, StorytellerCompInfo comp, IncidentInfo incident) => new()
    {
        Id = HashHelper.Hash($"{target.GetUniqueLoadID()}:{comp.Id}:{incident.IncidentDef.defName}"),
        Target = target,
        Comp = comp,
        IncidentDef = incident.IncidentDef,
        Impact = incident.Impact
    };

    public static IncidentTargetInfo? GetIncidentTargetInfo(IIncidentTarget target)
    {
        // Trackers call this on Reload; it returns null before ReadComps has filled Comps.
        if (Comps == null)
            return null;

        var incidentGroups = new List<IncidentGroupInfo>();
        foreach (var comp in Comps)
        {
            // A single-incident comp forms a group only if its incident is allowed for the comp's
            // properties and this target; either way, the category path below is skipped.
            if (comp.Incident != null)
            {
                if (IncidentHelper.IsIncidentAllowed(comp.Incident.IncidentDef, comp.Comp.props, target))
                {
                    incidentGroups.Add(new IncidentGroupInfo()
                    {
                        Comp = comp,
                        Controllable = IncidentHelper.IsRemoteControllable(comp.Incident.IncidentDef),
                        MtbDays = comp.GetMtbDays(target),
                        Incidents = new FireableIncidentInfo[] { GetFireableIncidentInfo(target, comp, comp.Incident) }
                    });
                }
                continue;
            }

            // Gathers every allowed IncidentDef in each of the comp's categories; a comp with none
            // forms no group.
            var incidents = comp.Categories.SelectMany(c => DefDatabase<IncidentDef>.AllDefsListForReading.Where(i => i.category == c.category && IncidentHelper.IsIncidentAllowed(i, comp.Comp.props, target))).ToArray();

            if (incidents.Length == 0)
                continue;

            incidentGroups.Add(new IncidentGroupInfo()
            {
                Comp = comp,
                Controllable = comp.Categories.Length != 1 || IncidentHelper.IsRemoteControllable(comp.Categories[0].category),
                MtbDays = comp.GetMtbDays(target),
                Incidents = incidents.Select(i => GetFireableIncidentInfo(target, comp, i)).ToArray()
            });
        }

        return new IncidentTargetInfo()
        {
            Target = target,
            IncidentGroups = incidentGroups.ToArray()
        };
    }
}
