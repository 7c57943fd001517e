/*
 * A def listing impact values, each tied to an incident category, a single incident or a letter
 * type.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;

namespace RimWorldRemoteStoryteller.Defs
{
    public class IncidentImpactDef : Def
    {
        public List<IndicentImpactItem>? items;
    }

    public class IndicentImpactItem
    {
        public IncidentCategoryDef? category;
        public IncidentDef? incident;
        public LetterDef? letter;
        public float impact;
    }

}
