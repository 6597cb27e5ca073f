/*
 * Declares one Tick hook that takes an elapsed step and the current time.
 */
namespace QuariRen.Hosting;

public interface IHostAiDriver
{
    void Tick(double dt, double now);
}
