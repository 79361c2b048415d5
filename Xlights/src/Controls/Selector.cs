/*
 * Tracks a rubber-band selection from the press point to the latest pointer position and paints it
 * as a dashed dark blue rectangle through the canvas zoom.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Ink;

namespace Xlights.Controls
{
    class Selector
    {
        Pen _pen;
        Point _start;
        Point _current;

        ChannelItemsCanvas _site;

        public Selector(Point p, ChannelItemsCanvas site)
        {
            _start = p;
            _current = p;
            _site = site;

            _pen = new Pen(Brushes.DarkBlue, 1);
            _pen.DashStyle = new DashStyle(new double[] { 5 }, 0);
        }

        public void Update(Point p)
        {
            _current = p;
        }

        public void Paint(DrawingContext dc)
        {
            dc.DrawRectangle(null, _pen, _site.ZoomRect(this.Rect));
        }

        /// <summary>
        /// Normalizes the two corners into a positive-size rectangle. Start (10, 10) and current
        /// (4, 20) give X 4 and a right edge reflected to 16, so the width is 6 and the rectangle
        /// spans 4 to 10; Y is 10 and the height is 10.
        /// </summary>
        public Rect Rect
        {
            get
            {
                Rect rect = new Rect();
                double right;

                if (_start.X <= _current.X)
                {
                    rect.X = _start.X;
                    right = _current.X;
                }
                else
                {
                    rect.X = _current.X;
                    right = _start.X + (_start.X - _current.X);
                }

                double bottom;

                if (_start.Y <= _current.Y)
                {
                    rect.Y = _start.Y;
                    bottom = _current.Y;
                }
                else
                {
                    rect.Y = _current.Y;
                    bottom = _start.Y + (_start.Y - _current.Y);
                }

                rect.Width = Math.Abs(right - _start.X);
                rect.Height = Math.Abs(bottom - _start.Y);

                return rect;
            }
        }
    }
}
