using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Hosting;

/// <summary>Outcome of a local match: <see cref="None"/> until a terminal outcome.</summary>
public enum LocalMatchOutcome
{
    None,
    /// <summary>
    /// Victory, Defeat and Draw are the terminal outcomes that end a match.
    /// </summary>
    Victory,
    Defeat,
    Draw,
}
