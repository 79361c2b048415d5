// Stand-in for DrawToolsLib's DrawingCanvas (the canvas holding the graphics and the mouse tools),
// written for this project.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DrawToolsLib
{
    public enum ToolType { Pointer, Rectangle, Ellipse, Line, PolyLine, MultiPointLine }

    public class GraphicsEventArgs : EventArgs
    {
        public GraphicsEventArgs(GraphicsBase graphics) { Graphics = graphics; }
        public GraphicsBase Graphics { get; }
    }

    public enum MoveKind { Bounds, StartPoint, EndPoint, Points }

    /// <summary>Before/After: Rect for Bounds, Point for StartPoint/EndPoint, Point[] (a copy) for Points.</summary>
    public class GraphicsMovedEventArgs : EventArgs
    {
        public readonly GraphicsBase Graphics;
        public readonly MoveKind Kind;
        public readonly object Before, After;

        public GraphicsMovedEventArgs(GraphicsBase graphics, MoveKind kind, object before, object after)
        {
            Graphics = graphics; Kind = kind; Before = before; After = after;
        }
    }

    public class DrawingCanvas : Canvas
    {
        public static readonly DependencyProperty ToolProperty = DependencyProperty.Register(nameof(Tool), typeof(ToolType),
            typeof(DrawingCanvas), new PropertyMetadata(ToolType.Pointer, (d, e) => ((DrawingCanvas)d).FinishMultiPoint()));
        public static readonly DependencyProperty ObjectColorProperty = DependencyProperty.Register(nameof(ObjectColor), typeof(Color),
            typeof(DrawingCanvas), new PropertyMetadata(Colors.Black));
        public static readonly DependencyProperty LineWidthProperty = DependencyProperty.Register(nameof(LineWidth), typeof(double),
            typeof(DrawingCanvas), new PropertyMetadata(2.0));

        private GraphicsBase _selected;
        private GraphicsBase _drawing;            // rectangle, ellipse, line or pencil line being dragged out
        private GraphicsMultiPointLine _multi;    // multi-point line being clicked together
        private GraphicsBase _moving;             // graphic being dragged by the pointer tool
        private MoveKind _moveKind;
        private object _before;
        private Point _last;

        public DrawingCanvas()
        {
            GraphicsList = new VisualCollection(this);
            Background = Brushes.Transparent;     // so empty space gets mouse events
            SizeChanged += (s, e) => RefreshClip();
        }

        /// <summary>Index 0 holds the background GraphicsImage when one is set.</summary>
        public VisualCollection GraphicsList { get; }

        public ToolType Tool { get { return (ToolType)GetValue(ToolProperty); } set { SetValue(ToolProperty, value); } }
        public Color ObjectColor { get { return (Color)GetValue(ObjectColorProperty); } set { SetValue(ObjectColorProperty, value); } }
        public double LineWidth { get { return (double)GetValue(LineWidthProperty); } set { SetValue(LineWidthProperty, value); } }

        public GraphicsBase SelectedGraphics => _selected;

        public ImageSource BackgroundImage => Background0?.ImageSource;

        private GraphicsImage Background0 => GraphicsList.Count > 0 ? GraphicsList[0] as GraphicsImage : null;

        public event EventHandler<GraphicsEventArgs> GraphicsAdded;
        public event EventHandler SelectionChanged;
        public event EventHandler<GraphicsMovedEventArgs> GraphicsMoved;

        // The graphics are drawn first, under any ordinary Canvas children.
        protected override int VisualChildrenCount => GraphicsList.Count + base.VisualChildrenCount;

        protected override Visual GetVisualChild(int index)
        {
            return index < GraphicsList.Count ? GraphicsList[index] : base.GetVisualChild(index - GraphicsList.Count);
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            if (visualRemoved != null && visualRemoved == _selected)
                UnselectAll();
            if (visualRemoved != null && visualRemoved == _multi)
                _multi = null;
        }

        public void Select(GraphicsBase graphics)
        {
            if (graphics == _selected)
                return;
            if (_selected != null)
                _selected.IsSelected = false;
            _selected = graphics;
            if (graphics != null)
                graphics.IsSelected = true;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UnselectAll() => Select(null);

        public void RefreshClip()
        {
            Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            foreach (Visual visual in GraphicsList)
                (visual as GraphicsBase)?.RefreshDrawing();
        }

        /// <summary>Puts or replaces the background image at index 0 (null removes it).</summary>
        public void SetBackgroundImage(ImageSource image)
        {
            if (Background0 != null)
                GraphicsList.RemoveAt(0);
            if (image == null)
                return;
            var graphics = new GraphicsImage(image);
            graphics.RefreshDrawing();
            GraphicsList.Insert(0, graphics);
            if (double.IsNaN(Width) || Width < graphics.Right)
                Width = graphics.Right;
            if (double.IsNaN(Height) || Height < graphics.Bottom)
                Height = graphics.Bottom;
        }

        private Point Clamp(Point p)
        {
            return new Point(Math.Max(0, Math.Min(p.X, ActualWidth)), Math.Max(0, Math.Min(p.Y, ActualHeight)));
        }

        private T AddNew<T>(T graphics) where T : GraphicsBase
        {
            graphics.ObjectColor = ObjectColor;
            graphics.LineWidth = LineWidth;
            graphics.RefreshDrawing();
            GraphicsList.Add(graphics);
            return graphics;
        }

        private void Finish(GraphicsBase graphics)
        {
            Select(graphics);
            GraphicsAdded?.Invoke(this, new GraphicsEventArgs(graphics));
        }

        private void FinishMultiPoint()
        {
            GraphicsMultiPointLine multi = _multi;
            _multi = null;
            if (multi != null)
                Finish(multi);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point p = Clamp(e.GetPosition(this));
            _last = p;
            switch (Tool)
            {
                case ToolType.Pointer:
                    StartMove(p);
                    return;
                case ToolType.MultiPointLine:
                    if (e.ClickCount > 1)
                        FinishMultiPoint();         // the first click of the double-click added the point
                    else if (_multi == null)
                        _multi = AddNew(new GraphicsMultiPointLine());
                    if (_multi != null)
                    {
                        _multi.AddPoint(p);
                        _multi.RefreshDrawing();
                    }
                    return;
                case ToolType.Rectangle:
                    _drawing = AddNew(new GraphicsRectangle { Left = p.X, Top = p.Y, Right = p.X, Bottom = p.Y });
                    break;
                case ToolType.Ellipse:
                    _drawing = AddNew(new GraphicsEllipse { Left = p.X, Top = p.Y, Right = p.X, Bottom = p.Y });
                    break;
                case ToolType.Line:
                    _drawing = AddNew(new GraphicsLine { Start = p, End = p });
                    break;
                case ToolType.PolyLine:
                    var pencil = new GraphicsPolyLine();
                    pencil.AddPoint(p);
                    _drawing = AddNew(pencil);
                    break;
            }
            CaptureMouse();
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            if (_multi != null)
            {
                FinishMultiPoint();
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!IsMouseCaptured)
                return;
            Point p = Clamp(e.GetPosition(this));
            if (p == _last)
                return;
            Vector d = p - _last;
            _last = p;
            if (_drawing is GraphicsRectangleBase rect)
            {
                rect.Right = p.X;
                rect.Bottom = p.Y;
            }
            else if (_drawing is GraphicsLine line)
                line.End = p;
            else if (_drawing is GraphicsPolyLine pencil)
                pencil.AddPoint(p);
            else if (_moving is GraphicsLine movingLine)
            {
                if (_moveKind == MoveKind.StartPoint)
                    movingLine.Start += d;
                else
                    movingLine.End += d;
            }
            else
                _moving?.Move(d.X, d.Y);
            (_drawing ?? _moving)?.RefreshDrawing();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured)
                ReleaseMouseCapture();        // ends the drag in OnLostMouseCapture
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            EndDrawing();
            EndMove();
        }

        private void EndDrawing()
        {
            GraphicsBase graphics = _drawing;
            _drawing = null;
            if (graphics == null)
                return;
            bool empty = graphics is GraphicsRectangleBase r ? r.Rectangle.Width == 0 || r.Rectangle.Height == 0
                : graphics is GraphicsLine l ? l.Start == l.End
                : ((GraphicsPolyLine)graphics).GetPoints().Length < 2;
            if (empty)
                GraphicsList.Remove(graphics);
            else
                Finish(graphics);
        }

        /// <summary>
        /// In this stub the pointer tool only selects and drags the topmost graphic under the
        /// mouse, and a line is dragged by its nearer end rather than moved whole. It has no
        /// resizing by the tracker handles and no rubber-band selection of several graphics, both
        /// of which the DrawToolsLib pointer tool provides.
        /// </summary>
        private void StartMove(Point p)
        {
            GraphicsBase hit = null;
            for (int i = GraphicsList.Count - 1; i >= 0 && hit == null; i--)
            {
                var graphics = GraphicsList[i] as GraphicsBase;
                if (graphics != null && !(graphics is GraphicsImage) && graphics.Contains(p))
                    hit = graphics;
            }
            if (hit == null)
            {
                UnselectAll();
                return;
            }
            Select(hit);
            if (hit is GraphicsLine line)
                _moveKind = (p - line.Start).Length <= (p - line.End).Length ? MoveKind.StartPoint : MoveKind.EndPoint;
            else
                _moveKind = hit is GraphicsRectangleBase ? MoveKind.Bounds : MoveKind.Points;
            _moving = hit;
            _before = Snapshot(hit, _moveKind);
            CaptureMouse();
        }

        private void EndMove()
        {
            GraphicsBase graphics = _moving;
            _moving = null;
            if (graphics == null)
                return;
            object after = Snapshot(graphics, _moveKind);
            bool changed = after is Point[] points ? !points.SequenceEqual((Point[])_before) : !after.Equals(_before);
            if (changed)
                GraphicsMoved?.Invoke(this, new GraphicsMovedEventArgs(graphics, _moveKind, _before, after));
        }

        private static object Snapshot(GraphicsBase graphics, MoveKind kind)
        {
            switch (kind)
            {
                case MoveKind.Bounds: return ((GraphicsRectangleBase)graphics).Rectangle;
                case MoveKind.StartPoint: return ((GraphicsLine)graphics).Start;
                case MoveKind.EndPoint: return ((GraphicsLine)graphics).End;
                default: return ((GraphicsPolyLine)graphics).GetPoints();
            }
        }
    }
}
