/*
 * A per-command handler that validates, giving a refusal reason, and then commits.
 */
namespace QuariRen.Core;

public interface ICommandHandler
{
    SafeRefusal Validate(CommandExecution execution);
    void Commit(CommandExecution execution);
}
