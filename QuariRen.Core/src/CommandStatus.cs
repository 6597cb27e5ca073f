/*
 * The result of submitting a command: queued or accepted, a no-op, or the specific reason for
 * rejection.
 */
namespace QuariRen.Core;

public enum CommandStatus
{
    Queued = 0,
    Accepted = 1,
    NoOp = 2,
    Malformed = 3,
    Unauthorized = 4,
    StaleMatch = 5,
    WrongPhase = 6,
    SequenceConflict = 7,
    OldSequence = 8,
    QueueFull = 9,
    RateLimited = 10,
    Unregistered = 11,
    Refused = 12,
    ClockFailure = 13,
    HandlerFailure = 14,
}
