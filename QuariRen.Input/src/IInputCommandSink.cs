/*
 * Offers an availability flag and TrySubmit, which takes a CommandRequest and returns a boolean.
 */
using QuariRen.Core;

namespace QuariRen.Input
{
    public interface IInputCommandSink
    {
        bool IsAvailable { get; }

        bool TrySubmit(CommandRequest request);
    }
}
