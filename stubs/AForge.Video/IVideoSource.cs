// Stand-in for the AForge.Video package, which is not served here. The program only imports its
// namespace; IVideoSource is the package's camera/stream source contract, reduced to start and stop.
namespace AForge.Video
{
    public interface IVideoSource
    {
        void Start();
        void SignalToStop();
    }
}
