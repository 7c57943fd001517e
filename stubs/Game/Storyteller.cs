// Stand-in for the game's storyteller and incidents (RimWorld). So that runs repeat, comps fire by
// schedule, not by dice: a CategoryMTB or RandomMain comp yields one incident of its categories
// each time the game's tick reaches a multiple of its mtbDays; the other comps yield none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    [DefOf]
    public static class IncidentDefOf
    {
        public static IncidentDef ShipChunkDrop;
    }

    [DefOf]
    public static class LetterDefOf
    {
        public static LetterDef ThreatBig, ThreatSmall, NegativeEvent, NeutralEvent, PositiveEvent;
    }

    [DefOf]
    public static class IncidentTargetTagDefOf
    {
        public static IncidentTargetTagDef Map_PlayerHome, World, Caravan;
    }

    public class IncidentCategoryDef : Def
    {
    }

    public class IncidentTargetTagDef : Def
    {
    }

    public class BiomeDef : Def
    {
        public float diseaseMtbDays = 60f;
    }

    public class DifficultyDef : Def
    {
    }

    public class Difficulty
    {
        public float diseaseIntervalFactor = 1f;
    }

    public class IncidentDef : Def
    {
        public IncidentCategoryDef category;
        public List<IncidentTargetTagDef> targetTags;
        public LetterDef letterDef;
        public Type workerClass = typeof(IncidentWorker);
        public float minRefireDays;
        private IncidentWorker _worker;

        public IncidentWorker Worker
        {
            get
            {
                if (_worker == null)
                {
                    _worker = (IncidentWorker)Activator.CreateInstance(workerClass);
                    _worker.def = this;
                }
                return _worker;
            }
        }
    }

    public class IncidentParms
    {
        public IIncidentTarget target;
        public float points;
    }

    public class FiringIncident
    {
        public IncidentDef def;
        public StorytellerComp source;
        public IncidentParms parms;
    }

    public class IncidentWorker
    {
        public IncidentDef def;

        /// <summary>
        /// Only the target's tags and minRefireDays decide here, and subclasses cannot add
        /// conditions because the method is not virtual, whereas the game's workers add their own
        /// checks by overriding CanFireNowSub.
        /// </summary>
        public bool CanFireNow(IncidentParms parms)
        {
            var tags = parms.target.IncidentTargetTags();
            if (def.targetTags == null || !def.targetTags.Any(tags.Contains)) return false;
            return !parms.target.StoryState.lastFireTicks.TryGetValue(def, out var lastFire)
                   || Find.TickManager.TicksGame - lastFire >= def.minRefireDays * GenDate.TicksPerDay;
        }

        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);

        protected virtual bool TryExecuteWorker(IncidentParms parms)
        {
            if (def.letterDef != null) SendLetter(def.letterDef);
            return true;
        }

        protected void SendLetter(LetterDef letterDef)
        {
            var letter = new ChoiceLetter { def = letterDef, Label = def.label, title = def.label, Text = def.description };
            Find.LetterStack.ReceiveLetter(letter, null, 0, true);
        }
    }

    public class IncidentWorker_RaidEnemy : IncidentWorker
    {
        /// <summary>
        /// Spawns no raiders; it only sends a ThreatBig letter.
        /// </summary>
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            SendLetter(LetterDefOf.ThreatBig);
            return true;
        }
    }

    /// <summary>Fails where no colonist of the player's lives on the target.</summary>
    public class IncidentWorker_Disease : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            if (!(parms.target is Map map) || !map.mapPawns.PawnsInFaction(Find.FactionManager.OfPlayer).Any()) return false;
            return base.TryExecuteWorker(parms);
        }
    }

    public class IncidentCategoryEntry
    {
        public IncidentCategoryDef category;
        public float weight;
    }

    public class StorytellerDef : Def
    {
        public List<StorytellerCompProperties> comps = new();
        public Texture2D portraitLargeTex;

        /// <summary>
        /// Makes a texture named after the defName, whereas the game loads the portrait from the
        /// path given in the def.
        /// </summary>
        public override void ResolveReferences() => portraitLargeTex = new Texture2D(defName);
    }

    public class StorytellerCompProperties
    {
        public Type compClass;
        public List<IncidentTargetTagDef> allowedTargetTags;
        public List<IncidentTargetTagDef> disallowedTargetTags;

        /// <summary>Whether the tags of a target pass the comp's allowed and disallowed tags.</summary>
        public bool Accepts(IIncidentTarget target)
        {
            var tags = target.IncidentTargetTags();
            return (disallowedTargetTags == null || !disallowedTargetTags.Any(tags.Contains))
                   && (allowedTargetTags == null || allowedTargetTags.Any(tags.Contains));
        }
    }

    public class StorytellerCompProperties_CategoryMTB : StorytellerCompProperties
    {
        public IncidentCategoryDef category;
        public float mtbDays;

        public StorytellerCompProperties_CategoryMTB() => compClass = typeof(StorytellerComp_CategoryMTB);
    }

    public class StorytellerCompProperties_Disease : StorytellerCompProperties
    {
        public IncidentCategoryDef category;

        public StorytellerCompProperties_Disease() => compClass = typeof(StorytellerComp_Disease);
    }

    public class StorytellerCompProperties_OnOffCycle : StorytellerCompProperties
    {
        public float onDays;
        public float offDays;
        public IntRange numIncidentsRange;
        public IncidentDef incident;
        public IncidentCategoryDef category;
        public SimpleCurve acceptFractionByDaysPassedCurve;
        public SimpleCurve acceptPercentFactorPerThreatPointsCurve;
        public SimpleCurve acceptPercentFactorPerProgressScoreCurve;

        public IncidentCategoryDef IncidentCategory => incident?.category ?? category;

        public StorytellerCompProperties_OnOffCycle() => compClass = typeof(StorytellerComp_OnOffCycle);
    }

    public class StorytellerCompProperties_RandomMain : StorytellerCompProperties
    {
        public List<IncidentCategoryEntry> categoryWeights;
        public float mtbDays;

        public StorytellerCompProperties_RandomMain() => compClass = typeof(StorytellerComp_RandomMain);
    }

    public class StorytellerCompProperties_ShipChunkDrop : StorytellerCompProperties
    {
        public StorytellerCompProperties_ShipChunkDrop() => compClass = typeof(StorytellerComp_ShipChunkDrop);
    }

    public class StorytellerComp
    {
        public StorytellerCompProperties props;

        public virtual IEnumerable<FiringIncident> MakeIntervalIncidents(IIncidentTarget target)
        {
            yield break;
        }

        public IncidentParms GenerateParms(IncidentCategoryDef incCat, IIncidentTarget target) =>
            new() { target = target, points = StorytellerUtility.DefaultThreatPointsNow(target) };

        /// <summary>One incident of the categories, the first that can fire now, each mtbDays.</summary>
        protected IEnumerable<FiringIncident> OnSchedule(IIncidentTarget target, float mtbDays, IEnumerable<IncidentCategoryDef> categories)
        {
            // For example, 0.5 days gives 30000 ticks, so incidents come at ticks 0, 30000, 60000
            // and on; below about 0.0000167 days the interval truncates to 0 and nothing fires.
            // Because StorytellerTick only runs at multiples of 1000, 0.01 days (600 ticks) fires
            // only every 3000 ticks.
            var interval = (int)(mtbDays * GenDate.TicksPerDay);
            if (interval <= 0 || Find.TickManager.TicksGame % interval != 0) yield break;
            foreach (var category in categories)
            {
                var parms = GenerateParms(category, target);
                var def = DefDatabase<IncidentDef>.AllDefs.FirstOrDefault(d => d.category == category && d.Worker.CanFireNow(parms));
                if (def == null) continue;
                yield return new FiringIncident { def = def, source = this, parms = parms };
                yield break;
            }
        }
    }

    public class StorytellerComp_CategoryMTB : StorytellerComp
    {
        public override IEnumerable<FiringIncident> MakeIntervalIncidents(IIncidentTarget target)
        {
            var p = (StorytellerCompProperties_CategoryMTB)props;
            return OnSchedule(target, p.mtbDays, new[] { p.category });
        }
    }

    public class StorytellerComp_RandomMain : StorytellerComp
    {
        public override IEnumerable<FiringIncident> MakeIntervalIncidents(IIncidentTarget target)
        {
            var p = (StorytellerCompProperties_RandomMain)props;
            return OnSchedule(target, p.mtbDays, p.categoryWeights.Select(e => e.category));
        }
    }

    public class StorytellerComp_Disease : StorytellerComp
    {
    }

    public class StorytellerComp_OnOffCycle : StorytellerComp
    {
    }

    public class StorytellerComp_ShipChunkDrop : StorytellerComp
    {
    }

    public class Storyteller
    {
        public StorytellerDef def;
        public DifficultyDef difficultyDef;
        public Difficulty difficulty = new();
        public List<StorytellerComp> storytellerComps;

        public Storyteller(StorytellerDef def, DifficultyDef difficultyDef)
        {
            this.def = def;
            this.difficultyDef = difficultyDef;
            InitializeStorytellerComps();
        }

        public void InitializeStorytellerComps()
        {
            storytellerComps = def.comps.Select(props =>
            {
                var comp = (StorytellerComp)Activator.CreateInstance(props.compClass);
                comp.props = props;
                return comp;
            }).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_DefChanged() => InitializeStorytellerComps();

        public List<IIncidentTarget> AllIncidentTargets
        {
            get
            {
                var targets = new List<IIncidentTarget>(Find.Maps);
                targets.AddRange(Find.WorldObjects.Caravans);
                targets.Add(Find.World);
                return targets;
            }
        }

        public void StorytellerTick()
        {
            if (Find.TickManager.TicksGame % 1000 != 0) return;
            foreach (var comp in storytellerComps.ToList())
            {
                foreach (var fi in MakeIncidentsForInterval(comp, AllIncidentTargets).ToList())
                    TryFire(fi);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<FiringIncident> MakeIncidentsForInterval(StorytellerComp comp, List<IIncidentTarget> targets)
        {
            foreach (var target in targets)
            {
                if (!comp.props.Accepts(target)) continue;
                foreach (var fi in comp.MakeIntervalIncidents(target))
                    yield return fi;
            }
        }

        public bool TryFire(FiringIncident fi)
        {
            if (!fi.def.Worker.CanFireNow(fi.parms) || !fi.def.Worker.TryExecute(fi.parms)) return false;
            fi.parms.target.StoryState.Notify_IncidentFired(fi);
            return true;
        }
    }

    public class StoryState : IExposable
    {
        public Dictionary<IncidentDef, int> lastFireTicks = new();

        public void ExposeData() => Scribe_Collections.Look(ref lastFireTicks, "lastFireTicks", LookMode.Def, LookMode.Value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_IncidentFired(FiringIncident fi)
        {
            lastFireTicks[fi.def] = Find.TickManager.TicksGame;
        }
    }

    public static class StorytellerUtility
    {
        /// <summary>
        /// Grows linearly with game time, 35 at tick 0 and 45 one day in, whereas the game derives
        /// threat points from the colony's wealth and pawns.
        /// </summary>
        public static float DefaultThreatPointsNow(IIncidentTarget target) => 35f + 10f * GenDate.DaysPassedSinceSettleFloat;

        /// <summary>
        /// Days passed stand in for the progress score, which the game derives from colony wealth.
        /// </summary>
        public static float GetProgressScore(IIncidentTarget target) => GenDate.DaysPassedSinceSettleFloat;
    }

    public static class GenDate
    {
        public const int TicksPerDay = 60000;
        public const int TicksPerHour = 2500;
        public const int TicksPerYear = 3600000;
        private static readonly string[] Quadrums = { "Aprimay", "Jugust", "Septober", "Decembary" };

        public static float DaysPassedSinceSettleFloat => Find.TickManager.TicksGame / (float)TicksPerDay;

        /// <summary>Ticks at a longitude: an hour later for every 15 degrees east.</summary>
        private static long LocalTicks(long absTicks, float longitude) => absTicks + (long)(longitude / 15f * TicksPerHour);

        public static int HourInteger(long absTicks, float longitude) => (int)(LocalTicks(absTicks, longitude) % TicksPerDay / TicksPerHour);

        public static string DateReadoutStringAt(long absTicks, Vector2 location)
        {
            var day = LocalTicks(absTicks, location.x) / TicksPerDay;
            return $"{day % 15 + 1} {Quadrums[day / 15 % 4]} {5500 + day / 60}";
        }
    }

    public class SimpleCurve
    {
        public List<Vector2> points = new();

        public float Evaluate(float x)
        {
            // An empty curve throws here on points[0], whereas the game's curve logs an error and
            // returns 0.
            if (x <= points[0].x) return points[0].y;
            for (var i = 1; i < points.Count; i++)
            {
                if (x > points[i].x) continue;
                var (a, b) = (points[i - 1], points[i]);
                return a.y + (b.y - a.y) * (x - a.x) / (b.x - a.x);
            }
            return points[points.Count - 1].y;
        }
    }
}

namespace Verse
{
    public struct IntRange
    {
        public int min, max;

        public IntRange(int min, int max)
        {
            this.min = min;
            this.max = max;
        }

        public float Average => (min + max) / 2f;
    }
}
