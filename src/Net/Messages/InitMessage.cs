/*
 * Defines the payloads and envelope classes exchanged with the relay server, and builds them from
 * live game state. MessageFactory reads the mod singleton and the game's global lookups at call
 * time, so each Create method returns a fresh snapshot and keeps nothing between calls.
 * CreateWorldStateMessage builds its map and pawn objects through CreateMapDto and CreatePawnDto.
 * The results are wrapped in an OutboundMessage whose Data is serialized as JSON.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RimWorldRemoteStoryteller.Net.Messages
{
    /// <summary>
    /// Handshake payload that ModConnectionHandler sends under the type "init" each time a
    /// connection comes up.
    /// </summary>
    public class InitMessage
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string ModVersion { get; set; }

        public string PasswordHash { get; set; }

        public bool Enabled { get; set; }
    }

    public class TimeStateMessage
    {
        /// <summary>
        /// Game tick count from TicksGame, or -1 when no world or tick manager exists; in that case
        /// the other fields keep their defaults.
        /// </summary>
        public long Tick { get; set; }

        public string Date { get; set; }

        public int Time { get; set; }

        public int GameSpeed { get; set; }
    }

    public class WorldStateMessage
    {
        public string PlayerFactionName { get; set; }

        public string WorldName { get; set; }

        public MapDto[] Maps { get; set; }

        public CaravanDto[] Caravans { get; set; }
    }

    public class MapDto
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public PawnDto[] Pawns { get; set; }

        public Vector2Dto Location { get; set; }
    }

    public class PawnDto
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Kind { get; set; }
    }

    public class CaravanDto
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public PawnDto[] Pawns { get; set; }
    }

    public class LetterMessage
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public string Label { get; set; }

        public string Text { get; set; }

        public int ArrivalTick { get; set; }
    }

    public class Vector2Dto
    {
        public float X { get; set; }

        public float Y { get; set; }
    }

    public class OutboundMessage
    {
        public string Type { get; set; }

        public int MessageId { get; set; }

        /// <summary>
        /// Any payload object; LitJson serializes it as nested JSON together with the envelope.
        /// </summary>
        public object Data { get; set; }
    }

    public class InboundMessage
    {
        public string Type { get; set; }

        public int MessageId { get; set; }

        /// <summary>
        /// Kept as raw JSON so the handler can map it to a typed message only after reading Type.
        /// </summary>
        public LitJson.JsonData Data { get; set; }
    }

    public static partial class MessageFactory
    {
        public static InitMessage CreateInitMessage()
        {
            var sha256 = SHA256.Create();
            // SHA-256 over the UTF-8 bytes of the private GUID followed by the password. The
            // 32-byte digest becomes a 44-character base64 string.
            var hash = sha256.ComputeHash(
                Encoding.UTF8.GetBytes(RemoteStorytellerMod.Instance.PrivateGuid + RemoteStorytellerMod.Instance.Password));
            sha256.Dispose();

            // Enabled falls back to false when no storyteller is current.
            return new InitMessage
            {
                Name = Verse.SteamUtility.SteamPersonaName,
                Id = RemoteStorytellerMod.Instance.PrivateGuid,
                ModVersion = RemoteStorytellerMod.Instance.ModVersion,
                PasswordHash = Convert.ToBase64String(hash),
                Enabled = RemoteStorytellerMod.Instance.CurrentStoryteller?.Enabled ?? false
            };
        }

        public static TimeStateMessage CreateTimeStateMessage()
        {
            // Without a loaded world there is no clock to read, so the returned message carries
            // only Tick = -1.
            if (Verse.Current.Game?.World == null || Verse.Find.TickManager == null)
            {
                return new TimeStateMessage
                {
                    Tick = -1
                };
            }

            var result = new TimeStateMessage
            {
                Tick = Verse.Find.TickManager.TicksGame,
                GameSpeed = (int)Verse.Find.TickManager.CurTimeSpeed
            };
            // Prefers the map being viewed and falls back to the first map. With no maps at all,
            // Date stays null and Time stays 0.
            Verse.Map map = Verse.Find.CurrentMap ?? Verse.Find.Maps?.FirstOrDefault();
            if (map != null)
            {
                // Date and hour depend on where the map lies on the planet, so they come from the
                // tile's longitude (x) and latitude (y) combined with absolute ticks rather than
                // TicksGame.
                UnityEngine.Vector2 vector = Verse.Find.WorldGrid.LongLatOf(map.Tile);
                result.Date = RimWorld.GenDate.DateReadoutStringAt(Verse.Find.TickManager.TicksAbs, vector);
                result.Time = RimWorld.GenDate.HourInteger(Verse.Find.TickManager.TicksAbs, vector.x);
            }

            return result;
        }

        public static WorldStateMessage CreateWorldStateMessage()
        {
            RimWorld.Faction playerFaction = Verse.Find.FactionManager.OfPlayer;
            // Map pawns are limited to the player faction, while caravan pawns are listed without
            // any faction filter.
            return new WorldStateMessage
            {
                PlayerFactionName = playerFaction?.Name,
                WorldName = Verse.Find.World?.info.name,
                Maps = Verse.Find.Maps.Select(m => CreateMapDto(m, playerFaction)).ToArray(),
                Caravans = Verse.Find.WorldObjects.Caravans.Select(c => new CaravanDto
                    {
                        Id = c.GetUniqueLoadID(),
                        Name = c.Name,
                        Pawns = c.pawns.Select(p => CreatePawnDto(p)).ToArray(),
                    }
                ).ToArray(),
            };
        }

        /// <summary>
        /// Location carries the tile's longitude and latitude as X and Y. Name comes from the label
        /// of the map's parent world object.
        /// </summary>
        public static MapDto CreateMapDto(Verse.Map map, RimWorld.Faction faction)
        {
            UnityEngine.Vector2 vector = Verse.Find.WorldGrid.LongLatOf(map.Tile);
            return new MapDto
            {
                Id = map.GetUniqueLoadID(),
                Name = map.Parent.Label,
                Pawns = map.mapPawns.PawnsInFaction(faction).Select(p => CreatePawnDto(p)).ToArray(),
                Location = new Vector2Dto
                {
                    X = vector.x,
                    Y = vector.y
                }
            };
        }

        /// <summary>
        /// Name is null for pawns without a Name; otherwise it is the full name string.
        /// </summary>
        public static PawnDto CreatePawnDto(Verse.Pawn pawn)
        {
            return new PawnDto
            {
                Id = pawn.GetUniqueLoadID(),
                Name = pawn.Name?.ToStringFull,
                Kind = pawn.KindLabel
            };
        }
    }
}
