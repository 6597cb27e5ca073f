/*
 * Runs one named simulation job for the given number of elapsed seconds.
 */
namespace QuariRen.Core;

public interface ISimulationJobs
{
    void Run(SimulationJob job, double elapsedSeconds);
}
