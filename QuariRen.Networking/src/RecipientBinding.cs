/*
 * Holds the identity a snapshot stream is bound to: a match stamp plus content identity, rules
 * version, viewer team, session id and session generation. The constructor validates every field
 * once, and the fields never change afterwards. TransportSender writes these fields into every
 * chunk frame. It also compares them with the fields decoded from ack and recovery frames through
 * MatchesFrameBinding. Equals and GetHashCode give value semantics over the same six fields.
 */
using System;
using QuariRen.Core;

namespace QuariRen.Networking
{
    /// <summary>
    /// Immutable, value-equal recipient binding. Identifies the match stamp and recipient identifiers.
    /// </summary>
    public sealed class RecipientBinding : System.IEquatable<RecipientBinding>
    {
        /// <summary>
        /// The string properties hold ASCII text of 1 to 128 characters, as checked by
        /// TransportProbe.IsAsciiString, so none of them is ever null or empty.
        /// </summary>
        public MatchStamp Stamp { get; }
        public string ContentIdentity { get; }
        public string RulesVersion { get; }
        public int ViewerTeam { get; }
        public string SessionId { get; }
        public long SessionGeneration { get; }

        public RecipientBinding(MatchStamp stamp, string contentIdentity, string rulesVersion, int viewerTeam, string sessionId, long sessionGeneration)
        {
            // The stamp is checked before any string argument, so a bad stamp is the reported
            // error even when other arguments are also invalid.
            if (!CoreLimits.MatchUid(stamp.MatchUid) || !CoreLimits.PositiveId(stamp.Epoch) || !CoreLimits.PositiveId(stamp.Generation))
                throw new ArgumentException("Invalid match stamp in binding.", nameof(stamp));
            if (!TransportProbe.IsAsciiString(contentIdentity, 128))
                throw new ArgumentException("ContentIdentity must be non-empty ASCII string <= 128 chars.", nameof(contentIdentity));
            if (!TransportProbe.IsAsciiString(rulesVersion, 128))
                throw new ArgumentException("RulesVersion must be non-empty ASCII string <= 128 chars.", nameof(rulesVersion));
            // Team 0 is rejected here, while ViewEntityDto.Team in TransportSender may be anywhere
            // from 0 to 64.
            if (viewerTeam <= 0 || viewerTeam > 64)
                throw new ArgumentOutOfRangeException(nameof(viewerTeam), "Viewer team must be positive and <= MaxActors.");
            if (!TransportProbe.IsAsciiString(sessionId, 128))
                throw new ArgumentException("SessionId must be non-empty ASCII string <= 128 chars.", nameof(sessionId));
            if (!CoreLimits.PositiveId(sessionGeneration))
                throw new ArgumentOutOfRangeException(nameof(sessionGeneration), "SessionGeneration must be positive exact integer <= 2^53-1.");

            Stamp = stamp;
            ContentIdentity = contentIdentity;
            RulesVersion = rulesVersion;
            ViewerTeam = viewerTeam;
            SessionId = sessionId;
            SessionGeneration = sessionGeneration;
        }

        /// <summary>
        /// Determines if this binding matches the decoded binding fields.
        /// </summary>
        public bool MatchesFrameBinding(string matchUid, long epoch, long generation, string contentId, string rulesVer, int viewerTeam, string sessionId, long sessionGen)
        {
            // Strings are compared with ordinal ==. The parameter order here differs from the wire
            // order that TransportSender decodes, where viewer team comes before session id and
            // content identity follows session generation, so callers must line the arguments up
            // by name.
            return Stamp.MatchUid == matchUid &&
                   Stamp.Epoch == epoch &&
                   Stamp.Generation == generation &&
                   ContentIdentity == contentId &&
                   RulesVersion == rulesVer &&
                   ViewerTeam == viewerTeam &&
                   SessionId == sessionId &&
                   SessionGeneration == sessionGen;
        }

        /// <summary>
        /// The stamp is compared through its own Equals and the other fields directly, so two
        /// separately built bindings with the same values are equal.
        /// </summary>
        public bool Equals(RecipientBinding other)
        {
            if (other == null) return false;
            return Stamp.Equals(other.Stamp) &&
                   ContentIdentity == other.ContentIdentity &&
                   RulesVersion == other.RulesVersion &&
                   ViewerTeam == other.ViewerTeam &&
                   SessionId == other.SessionId &&
                   SessionGeneration == other.SessionGeneration;
        }

        public override bool Equals(object obj) => obj is RecipientBinding binding && Equals(binding);

        /// <summary>
        /// Each field is folded in by multiplying by 397 and then XORing, since multiplication
        /// binds tighter than ^. Because the fields are the same ones Equals compares, equal
        /// bindings always hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = Stamp.GetHashCode();
            hash = hash * 397 ^ (ContentIdentity != null ? ContentIdentity.GetHashCode() : 0);
            hash = hash * 397 ^ (RulesVersion != null ? RulesVersion.GetHashCode() : 0);
            hash = hash * 397 ^ ViewerTeam.GetHashCode();
            hash = hash * 397 ^ (SessionId != null ? SessionId.GetHashCode() : 0);
            hash = hash * 397 ^ SessionGeneration.GetHashCode();
            return hash;
        }
    }
}
