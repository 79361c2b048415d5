using System;
using System.Windows;

namespace Xlights.Controls
{
    /// <summary>
    /// Carries a rectangle; the left/top overload passes a point as a zero-size rectangle.
    /// </summary>
    class PositionEventArgs : EventArgs
    {
        public Rect Bounds { get; private set; }
        public PositionEventArgs(Rect bounds)
        {
            Bounds = bounds;
        }

        public PositionEventArgs(double left, double top)
            : this(new Rect(left, top, 0, 0))
        {
        }
    }
}
