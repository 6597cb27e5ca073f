/*
 * Immutable pair of a refusal reason and the command kind refused, built only within hosting.
 */
using QuariRen.Core;

namespace QuariRen.Hosting
{
    public readonly struct HostRefusal
    {
        public SafeRefusal Reason { get; }
        public CommandKind Kind { get; }

        internal HostRefusal(SafeRefusal reason, CommandKind kind)
        {
            Reason = reason;
            Kind = kind;
        }
    }
}
