/*
 * Contract for objects that can be run with no arguments.
 */
namespace FFSPeak.Network
{
    public interface IExecutable
    {
        void Execute();
    }
}
