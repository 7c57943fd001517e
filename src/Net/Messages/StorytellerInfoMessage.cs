/*
 * Defines the storyteller payloads received from the relay server (remote-control, fire-incident,
 * display and status) and those sent to it, plus the factory methods that convert the mod's
 * storyteller models into them. CreateStorytellerTargetsMessage drives a nested conversion. Each
 * target tracker becomes an IncidentTargetDto, each of its incident groups becomes an
 * IncidentGroupDto with its comp, fireable incidents and log, and each comp becomes a
 * StorytellerCompDto with category weights. A null source collection comes out as a null array,
 * not an empty one.
 */
using System.Linq;
using RimWorldRemoteStoryteller.Components;
using RimWorldRemoteStoryteller.Helpers;
using RimWorldRemoteStoryteller.Models;

namespace RimWorldRemoteStoryteller.Net.Messages
{
    public class DisplayServerMessage
    {
        public string Key { get; set; }

        public string Message { get; set; }
    }

    public class ServerStatusMessage
    {
        public string[] ConnectedUsers { get; set; }
    }

    /// <summary>
    /// Received from the server and passed whole to GameStateManager.UpdateRemoteControlled.
    /// </summary>
    public class SetRemoteControlledMessage
    {
        public TargetGroupPath[] TargetGroups { get; set; }

        public bool Enabled { get; set; }
    }

    public class TargetGroupPath
    {
        public string Target { get; set; }

        public string Group { get; set; }
    }

    /// <summary>
    /// Received from the server. IncidentId is passed to the current storyteller's FireIncident
    /// together with the envelope's MessageId.
    /// </summary>
    public class FireIncidentRequestMessage
    {
        public string IncidentId { get; set; }
    }

    public class OperationResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    public class StorytellerInfoMessage
    {
        public string Name { get; set; }
        
        public string Difficulty { get; set; }
        
        public IncidentDto[] Incidents { get; set; }
    }

    public class StorytellerTargetsMessage
    {
        public IncidentTargetDto[] Targets { get; set; }
    }

    public class StorytellerCompDto
    {
        public string Id { get; set; }

        public string Name { get; set; }
        
        public StorytellerCompCategoryDto[] CategoryInfos { get; set; }
        
        public IncidentDto Incident { get; set; }
    }
    
    public class StorytellerCompCategoryDto
    {
        public string Name { get; set; }

        public float Weight { get; set; }
    }

    public class IncidentDto
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public float? Impact { get; set; }
    }

    public class FireableIncidentDto
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool CanFire { get; set; }

        public int LastFire { get; set; }
    }
    
    public class IncidentTargetDto
    {
        public string Id { get; set; }

        public string Type { get; set; }

        public IncidentGroupDto[] IncidentGroups { get; set; }
    }

    public class IncidentGroupDto
    {
        public StorytellerCompDto Comp { get; set; }

        public bool Controllable { get; set; }

        public bool RemoteControlled { get; set; }

        public float MtbDays { get; set; }

        public FireableIncidentDto[] Incidents { get; set; }

        public int NextFire { get; set; }

        /// <summary>
        /// Null when the target's log has no entry for this group's comp Id.
        /// </summary>
        public IncidentLogItem[] Log { get; set; }
    }

    public class IncidentLogItem
    {
        public string Incident { get; set; }

        public int Ticks { get; set; }
    }
    
    public static partial class MessageFactory
    {
        /// <summary>
        /// Reads the active storyteller and difficulty labels from the game and the incident list
        /// from StorytellerReader.UniqueIncidents. Incidents is null if that list is null.
        /// </summary>
        public static StorytellerInfoMessage CreateStorytellerInfoMessage()
        {
            return new StorytellerInfoMessage
            {
                Name = Verse.Find.Storyteller.def?.label,
                Difficulty = Verse.Find.Storyteller.difficultyDef?.label,
                Incidents = StorytellerReader.UniqueIncidents?.Select(CreateIncidentDto).ToArray(),
            };
        }

        /// <summary>
        /// A null targets sequence yields a null Targets array; otherwise each tracker is converted
        /// in order.
        /// </summary>
        public static StorytellerTargetsMessage CreateStorytellerTargetsMessage(
            System.Collections.Generic.IEnumerable<IncidentTargetTracker> targets)
        {
            return new StorytellerTargetsMessage
            {
                Targets = targets?.Select(CreateIncidentTargetDto).ToArray(),
            };
        }

        /// <summary>
        /// Name is the runtime class name of the comp object, not a def label. Incident is
        /// converted only when the info has one.
        /// </summary>
        public static StorytellerCompDto CreateStorytellerCompDto(StorytellerCompInfo storytellerCompInfo)
        {
            return new StorytellerCompDto
            {
                Id = storytellerCompInfo.Id,
                Name = storytellerCompInfo.Comp.GetType().Name,
                CategoryInfos = storytellerCompInfo.Categories?.Select(c => CreateStorytellerCompCategoryDto(c)).ToArray(),
                Incident = storytellerCompInfo.Incident != null ? CreateIncidentDto(storytellerCompInfo.Incident): null,
            };
        }
        
        /// <summary>
        /// Pairs the category entry's weight with the category's defName.
        /// </summary>
        public static StorytellerCompCategoryDto CreateStorytellerCompCategoryDto(RimWorld.IncidentCategoryEntry categoryEntry)
        {
            return new StorytellerCompCategoryDto
            {
                Name = categoryEntry.category.defName,
                Weight = categoryEntry.weight,
            };
        }

        /// <summary>
        /// Name holds the def's defName and Description holds its label. Category is the defName of
        /// the incident's category.
        /// </summary>
        public static IncidentDto CreateIncidentDto(IncidentInfo incident)
        {
            return new IncidentDto
            {
                Name = incident.IncidentDef.defName,
                Description = incident.IncidentDef.label,
                Category = incident.IncidentDef.category.defName,
                Impact = incident.Impact
            };
        }

        public static FireableIncidentDto CreateFireableIncidentDto(FireableIncidentInfo incident)
        {
            return new FireableIncidentDto
            {
                Id = incident.Id,
                Name = incident.IncidentDef.defName,
                CanFire = incident.CanFire,
                LastFire = incident.LastFire,
            };
        }

        /// <summary>
        /// Each incident group is paired with the tracker's log entry keyed by the group's comp Id,
        /// so each log lines up with the comp it belongs to.
        /// </summary>
        public static IncidentTargetDto CreateIncidentTargetDto(IncidentTargetTracker tracker)
        {
            return new IncidentTargetDto()
            {
                Id = tracker.Target.GetUniqueLoadID(),
                Type = tracker.Target.GetType().Name,
                IncidentGroups =
                        tracker.TargetInfo.IncidentGroups?.Select(g =>
                        {
                            // When the key is missing, TryGetValue leaves list null, which
                            // CreateIncidentGroupDto turns into a null Log.
                            tracker.IncidentLog.TryGetValue(g.Comp.Id, out var list);
                            return CreateIncidentGroupDto(g, list);
                        })
                        .ToArray()
            };
        }
        
        /// <summary>
        /// Log entries keep only the incident's defName and its Ticks value. The group flags,
        /// MtbDays and NextFireTick are copied unchanged.
        /// </summary>
        public static IncidentGroupDto CreateIncidentGroupDto(IncidentGroupInfo group, CompIncidentLogList log)
        {
            return new IncidentGroupDto
            {
                Comp = CreateStorytellerCompDto(group.Comp),
                Controllable = group.Controllable,
                RemoteControlled = group.RemoteControlled,
                MtbDays = group.MtbDays,
                Incidents = group.Incidents?.Select(CreateFireableIncidentDto).ToArray(),
                NextFire = group.NextFireTick,
                Log = log?.List?.Select(i => new IncidentLogItem
                {
                    Incident = i.Incident.defName,
                    Ticks = i.Ticks,
                }).ToArray()
            };
        }

        /// <summary>
        /// Title and Text are filled only for ChoiceLetter instances and stay null for other letter
        /// kinds; the cast turns the letter's text into a plain string.
        /// </summary>
        public static LetterMessage CreateLetterMessage(Verse.Letter letter)
        {
            return new LetterMessage
            {
                Id = letter.ID,
                Label = letter.Label,
                ArrivalTick = letter.arrivalTick,
                Title = (letter as Verse.ChoiceLetter)?.title,
                Text = letter is Verse.ChoiceLetter choiceLetter ? (string)choiceLetter.Text : null
            };
        }
    }
}
