/*
 * The result of advancing one simulation frame, or why the frame did not advance.
 */
namespace QuariRen.Core;

public enum FrameStatus
{
    Advanced = 0,
    InvalidElapsedTime = 1,
    ClockFailure = 2,
    Reentrant = 3,
    Disposed = 4,
}
