/*
 * Converts Faction values to and from their lowercase wire strings, and answers faction membership
 * and opposition questions.
 */
using QuariRen.Definitions;

namespace QuariRen.Core;

public static class FactionIds
{
      public const string Vanguard = "vanguard";
      public const string Syndicate = "syndicate";

      /// <summary>
      /// Any value other than Syndicate, including an undefined one, maps to "vanguard".
      /// </summary>
      public static string ToWire(Faction f) => f == Faction.Syndicate ? Syndicate : Vanguard;

      /// <summary>
      /// Matching is exact and case-sensitive. On failure, faction is still set to Vanguard.
      /// </summary>
      public static bool TryParse(string text, out Faction faction)
      {
            faction = Faction.Vanguard;
            if (text == Vanguard)
                  return true;
            if (text == Syndicate)
            {
                  faction = Faction.Syndicate;
                  return true;
            }
            return false;
      }

      public static bool IsDefined(Faction f) => f == Faction.Vanguard || f == Faction.Syndicate;
      /// <summary>
      /// Every non-Syndicate value, including an undefined one, maps to Syndicate.
      /// </summary>
      public static Faction Opposite(Faction f) => f == Faction.Syndicate ? Faction.Vanguard : Faction.Syndicate;
}
