// Stand-in for IController from the maker's Torrimex.Cip.RemotingInterfaces library: the remotely
// controlled start and stop of a controller part.
namespace Torrimex.Cip.RemotingInterfaces
{
    public interface IController
    {
        bool IsRunning { get; }
        void Start();
        void Stop();
    }
}
