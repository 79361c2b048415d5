using Microsoft.Win32.SafeHandles;

namespace Xlights
{
    /// <summary>
    /// The host's exit event as light simulators see it: they can wait on it, not set it.
    /// </summary>
    public interface IExitWaitHandle
    {
        SafeWaitHandle SafeWaitHandle { get; }
        bool WaitOne(int millisecondsTimeout);
    }
}
