// Stand-in for DrawToolsLib's graphics classes (GraphicsBase and the shapes drawn on a DrawingCanvas),
// written for this project.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrawToolsLib
{
    public abstract class GraphicsBase : DrawingVisual
    {
        protected const double HitMargin = 3;
        private static readonly Pen HandlePen = Frozen(new Pen(Brushes.Black, 1));
        private static readonly Pen TrackerPen = Frozen(new Pen(Brushes.DimGray, 1) { DashStyle = DashStyles.Dash });
        private bool _isSelected;
        private Color? _lightColor;

        protected GraphicsBase()
        {
            ObjectColor = Colors.Black;
            LineWidth = 2;
        }

        public Color ObjectColor { get; set; }
        public double LineWidth { get; set; }
        public bool UseMultiColor { get; set; }
        public Type MetadataType { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { if (_isSelected != value) { _isSelected = value; RefreshDrawing(); } }
        }

        /// <summary>null: dark (outline in ObjectColor, dimmed); a colour: lit in that colour.</summary>
        public Color? LightColor
        {
            get { return _lightColor; }
            set { _lightColor = value; RefreshDrawing(); }
        }

        public void RefreshDrawing()
        {
            using (DrawingContext dc = RenderOpen())
                Draw(dc);
        }

        public abstract void Draw(DrawingContext dc);
        public abstract bool Contains(Point point);
        public abstract void Move(double dx, double dy);
        public abstract PropertiesGraphicsBase CreateSerializedObject();

        /// <summary>
        /// Colour of the outline: the light colour when lit, else the object colour at a third of its
        /// alpha, so lines, which have no fill, show on and off too.
        /// </summary>
        protected Color StrokeColor => LightColor ?? Color.FromArgb((byte)(ObjectColor.A / 3), ObjectColor.R, ObjectColor.G, ObjectColor.B);
        protected Brush FillBrush => LightColor.HasValue ? Frozen(new SolidColorBrush(LightColor.Value)) : null;

        protected static T Frozen<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        protected static Pen MakePen(Color color, double width)
        {
            return Frozen(new Pen(new SolidColorBrush(color), width)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
            });
        }

        protected static void DrawHandle(DrawingContext dc, Point p)
        {
            dc.DrawRectangle(Brushes.White, HandlePen, new Rect(p.X - 3, p.Y - 3, 6, 6));
        }

        /// <summary>Dashed outline of the bounds with a handle at each corner.</summary>
        protected static void DrawTracker(DrawingContext dc, Rect bounds)
        {
            dc.DrawRectangle(null, TrackerPen, bounds);
            DrawHandle(dc, bounds.TopLeft);
            DrawHandle(dc, bounds.TopRight);
            DrawHandle(dc, bounds.BottomLeft);
            DrawHandle(dc, bounds.BottomRight);
        }

        protected static double DistanceToSegment(Point p, Point a, Point b)
        {
            Vector ab = b - a;
            double t = ab.LengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((p - a) * ab) / ab.LengthSquared));
            return (p - (a + t * ab)).Length;
        }
    }

    public abstract class GraphicsRectangleBase : GraphicsBase
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public Rect Rectangle => new Rect(new Point(Left, Top), new Point(Right, Bottom));

        public override void Draw(DrawingContext dc)
        {
            DrawShape(dc);
            if (IsSelected)
                DrawTracker(dc, Rectangle);
        }

        protected abstract void DrawShape(DrawingContext dc);

        public override bool Contains(Point point)
        {
            Rect r = Rectangle;
            r.Inflate(LineWidth / 2, LineWidth / 2);
            return r.Contains(point);
        }

        public override void Move(double dx, double dy)
        {
            Left += dx;
            Right += dx;
            Top += dy;
            Bottom += dy;
        }
    }

    public class GraphicsRectangle : GraphicsRectangleBase
    {
        protected override void DrawShape(DrawingContext dc)
        {
            dc.DrawRectangle(FillBrush, MakePen(StrokeColor, LineWidth), Rectangle);
        }

        public override PropertiesGraphicsBase CreateSerializedObject() => new PropertiesGraphicsRectangle(this);
    }

    public class GraphicsEllipse : GraphicsRectangleBase
    {
        protected override void DrawShape(DrawingContext dc)
        {
            Rect r = Rectangle;
            dc.DrawEllipse(FillBrush, MakePen(StrokeColor, LineWidth), CenterOf(r), r.Width / 2, r.Height / 2);
        }

        public override bool Contains(Point point)
        {
            Rect r = Rectangle;
            double rx = r.Width / 2 + LineWidth / 2, ry = r.Height / 2 + LineWidth / 2;
            Vector d = point - CenterOf(r);
            return (d.X * d.X) / (rx * rx) + (d.Y * d.Y) / (ry * ry) <= 1;
        }

        private static Point CenterOf(Rect r) => new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);

        public override PropertiesGraphicsBase CreateSerializedObject() => new PropertiesGraphicsEllipse(this);
    }

    public class GraphicsLine : GraphicsBase
    {
        public Point Start { get; set; }
        public Point End { get; set; }

        public override void Draw(DrawingContext dc)
        {
            dc.DrawLine(MakePen(StrokeColor, LineWidth), Start, End);
            if (IsSelected)
            {
                DrawHandle(dc, Start);
                DrawHandle(dc, End);
            }
        }

        public override bool Contains(Point point) => DistanceToSegment(point, Start, End) <= LineWidth / 2 + HitMargin;

        public override void Move(double dx, double dy)
        {
            Start = new Point(Start.X + dx, Start.Y + dy);
            End = new Point(End.X + dx, End.Y + dy);
        }

        public override PropertiesGraphicsBase CreateSerializedObject() => new PropertiesGraphicsLine(this);
    }

    public class GraphicsPolyLine : GraphicsBase
    {
        // The array is replaced, never grown in place, so GetPoints may be called from another thread.
        protected Point[] Points = new Point[0];

        public GraphicsPolyLine()
        {
            ActualScale = 1.0;
        }

        public double ActualScale { get; set; }

        public Point[] GetPoints() => (Point[])Points.Clone();

        public void Fill(Point[] points, double lineWidth, Color objectColor, double actualScale)
        {
            Points = (Point[])points.Clone();
            LineWidth = lineWidth;
            ObjectColor = objectColor;
            ActualScale = actualScale;
        }

        public void AddPoint(Point point)
        {
            Point[] points = new Point[Points.Length + 1];
            Points.CopyTo(points, 0);
            points[Points.Length] = point;
            Points = points;
        }

        public override void Draw(DrawingContext dc)
        {
            Point[] points = Points;
            if (points.Length > 1)
            {
                var geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    ctx.BeginFigure(points[0], false, false);
                    ctx.PolyLineTo(points.Skip(1).ToList(), true, true);
                }
                geometry.Freeze();
                dc.DrawGeometry(null, MakePen(StrokeColor, LineWidth * ActualScale), geometry);
            }
            if (IsSelected && points.Length > 0)
                DrawTracker(dc, Bounds(points));
        }

        protected static Rect Bounds(Point[] points)
        {
            Rect r = new Rect(points[0], points[0]);
            foreach (Point p in points)
                r.Union(p);
            return r;
        }

        protected bool NearSegment(Point point, double distance)
        {
            Point[] points = Points;
            for (int i = 1; i < points.Length; i++)
                if (DistanceToSegment(point, points[i - 1], points[i]) <= distance)
                    return true;
            return false;
        }

        public override bool Contains(Point point) => NearSegment(point, LineWidth * ActualScale / 2 + HitMargin);

        public override void Move(double dx, double dy)
        {
            Points = Points.Select(p => new Point(p.X + dx, p.Y + dy)).ToArray();
        }

        public override PropertiesGraphicsBase CreateSerializedObject() => new PropertiesGraphicsPolyLine(this);
    }

    /// <summary>A string of point lights: a dot per point, joined by a thin line.</summary>
    public class GraphicsMultiPointLine : GraphicsPolyLine
    {
        private Color?[] _pointColors = new Color?[0];

        private double DotRadius => LineWidth * ActualScale + 2;

        /// <summary>null = that point dark; otherwise lit in that colour. Redraws.</summary>
        public void SetPointColor(int index, Color? color)
        {
            if (index < 0 || index >= Points.Length)
                return;
            if (_pointColors.Length < Points.Length)
                Array.Resize(ref _pointColors, Points.Length);
            _pointColors[index] = color;
            RefreshDrawing();
        }

        public override void Draw(DrawingContext dc)
        {
            Point[] points = Points;
            Pen thin = MakePen(ObjectColor, 1);
            for (int i = 1; i < points.Length; i++)
                dc.DrawLine(thin, points[i - 1], points[i]);
            for (int i = 0; i < points.Length; i++)
            {
                // A point's own colour wins; otherwise the colour of the whole graphic.
                Color? color = (i < _pointColors.Length ? _pointColors[i] : null) ?? LightColor;
                if (color.HasValue)
                    dc.DrawEllipse(Frozen(new SolidColorBrush(color.Value)), MakePen(color.Value, 1), points[i], DotRadius, DotRadius);
                else
                    dc.DrawEllipse(null, thin, points[i], DotRadius, DotRadius);
            }
            if (IsSelected && points.Length > 0)
            {
                Rect r = Bounds(points);
                r.Inflate(DotRadius, DotRadius);
                DrawTracker(dc, r);
            }
        }

        public override bool Contains(Point point)
        {
            return Points.Any(p => (point - p).Length <= DotRadius + HitMargin) || NearSegment(point, HitMargin);
        }

        public override PropertiesGraphicsBase CreateSerializedObject() => new PropertiesGraphicsMultiPointLine(this);
    }

    public class GraphicsImage : GraphicsRectangleBase
    {
        /// <summary>Places the image at (0,0) at its pixel size.</summary>
        public GraphicsImage(ImageSource image)
        {
            ImageSource = image;
            var bitmap = image as BitmapSource;
            Right = bitmap != null ? bitmap.PixelWidth : image.Width;
            Bottom = bitmap != null ? bitmap.PixelHeight : image.Height;
        }

        public ImageSource ImageSource { get; }
        public Size LastDisplayedSize { get; private set; } = Size.Empty;

        public Size GetImageSize() => Rectangle.Size;

        protected override void DrawShape(DrawingContext dc)
        {
            Rect r = Rectangle;
            dc.DrawImage(ImageSource, r);
            LastDisplayedSize = r.Size;
        }

        public override PropertiesGraphicsBase CreateSerializedObject() => new PropertiesGraphicsImage(this);
    }
}
