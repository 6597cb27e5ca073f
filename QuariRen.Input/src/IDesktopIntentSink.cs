/*
 * Takes a DesktopIntent through TryHandle, which gives back a boolean result.
 */
using QuariRen.Core;

namespace QuariRen.Input
{
    public interface IDesktopIntentSink
    {
        bool TryHandle(DesktopIntent intent);
    }
}
