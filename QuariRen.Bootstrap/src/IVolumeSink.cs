/*
 * Contract for setting an audio group's volume in per-mille units, reporting success as a bool.
 */
using QuariRen.Presentation;

namespace QuariRen.Bootstrap
{
    public interface IVolumeSink
    {
        bool SetGroupVolumePerMille(AudioGroup group, int perMille);
    }
}
