/*
 * The entry point that accepts a command request from an actor and returns its result.
 */
namespace QuariRen.Core;

public interface ICommandIngress
{
    CommandResult Submit(ActorContext actor, CommandRequest request);
}
