/*
 * Exposes the handle of a ManualResetEvent as a WaitHandle behind IExitWaitHandle, so a wait on
 * this object returns once that event is set, as Simulator's Cancel does.
 */
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace Xlights
{
    internal class ExitWaitHandle : WaitHandle, IExitWaitHandle
    {
        #region Constructors

        public ExitWaitHandle(ManualResetEvent exitEvent)
        {
            SafeWaitHandle = exitEvent.SafeWaitHandle;
        }

        #endregion

        #region Properties

        SafeWaitHandle IExitWaitHandle.SafeWaitHandle
        {
            get { return SafeWaitHandle; }
        }

        #endregion
    }
}
