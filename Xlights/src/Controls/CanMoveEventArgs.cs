/*
 * Event data carrying an X coordinate and a CanMove flag that starts true for handlers to change.
 */
using System;

namespace Xlights.Controls
{
    class CanMoveEventArgs : EventArgs
    {
        public CanMoveEventArgs(double x)
        {
            X = x;
            CanMove = true;
        }

        public double X
        {
            get;
            set;
        }

        public bool CanMove
        {
            get;
            set;
        }
    }
}
