/*
 * Reports how many units a sandbox spawn created, with a reason string that is never null.
 */
namespace QuariRen.Hosting
{
    /// <summary>Immutable result of a sandbox spawn action.</summary>
    public sealed class SandboxSpawnResult
    {
        public int Spawned { get; }
        public string Reason { get; }
        internal SandboxSpawnResult(int spawned, string reason)
        {
            Spawned = spawned;
            Reason = reason ?? string.Empty;
        }
    }
}
