using System;
using System.Windows;

namespace Xlights.Controls
{
    /// <summary>
    /// Carries a rectangle; the left/top overload passes -1 as width and height.
    /// </summary>
    class PositionEventArgs : EventArgs
    {
        public Rect Bounds { get; private set; }
        public PositionEventArgs(Rect bounds)
        {
            Bounds = bounds;
        }

        public PositionEventArgs(double left, double top)
            : this(new Rect(left, top, -1, -1))
        {
        }
    }
}
