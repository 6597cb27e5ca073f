using QuariRen.Presentation;

namespace QuariRen.Bootstrap
{
    public interface IM3VolumeSink
    {
        bool SetGroupVolumePerMille(AudioGroup group, int perMille);
    }
}
