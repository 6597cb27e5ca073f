/*
 * Checks that incoming JSON names this state's own match, throwing when a stamp or entity key
 * belongs to another match, epoch, generation or kind.
 */
using System;
using QuariRen.Core;

namespace QuariRen.Networking {
    public sealed partial class OnlineGameState {
        private void Stamp(BoundedJson.Value v) {
            v.Closed("matchUid", "epoch", "generation");
            // A well-formed stamp still throws unless it equals the stored stamp exactly.
            if (!MatchStamp.TryCreate(v.At("matchUid").Text(32), v.At("epoch").Integer(1, 9007199254740991L), v.At("generation").Integer(1, 9007199254740991L), out var parsed)
                || !parsed.Equals(stamp)) throw new FormatException();
        }

        /// <summary>
        /// A key must claim this match, name the expected kind and carry a positive id.
        /// </summary>
        private EntityKey Key(BoundedJson.Value v, EntityKind expected) {
            v.Closed("matchUid", "kind", "id", "isValid"); v.At("isValid").Is(true); v.At("matchUid").Is(stamp.MatchUid);
            // The lower and upper bounds are both the expected kind, so only that one value
            // passes.
            v.At("kind").Integer((int)expected, (int)expected);
            return new EntityKey(stamp.MatchUid, expected, v.At("id").Integer(1, 9007199254740991L));
        }
    }
}
