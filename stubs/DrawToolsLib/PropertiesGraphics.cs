// Stand-in for DrawToolsLib's PropertiesGraphics* classes (the saved form of the graphics), written for this
// project. Saved with BinaryFormatter, so the fields hold plain types only (no WPF types).
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrawToolsLib
{
    [Serializable]
    public abstract class PropertiesGraphicsBase
    {
        private byte _a, _r, _g, _b;
        private double _lineWidth;
        private bool _useMultiColor;
        private string _metadataType;
        /// <summary>The geometry as x,y pairs (bounds: top-left and bottom-right; line: start and end).</summary>
        private double[] _coordinates;

        protected PropertiesGraphicsBase(GraphicsBase graphics, double[] coordinates)
        {
            Color c = graphics.ObjectColor;
            _a = c.A; _r = c.R; _g = c.G; _b = c.B;
            _lineWidth = graphics.LineWidth;
            _useMultiColor = graphics.UseMultiColor;
            _metadataType = graphics.MetadataType?.AssemblyQualifiedName;
            _coordinates = coordinates;
        }

        public abstract GraphicsBase CreateGraphics();

        protected static double[] Flatten(params Point[] points) => points.SelectMany(p => new[] { p.X, p.Y }).ToArray();

        protected static double[] Bounds(GraphicsRectangleBase g) => Flatten(new Point(g.Left, g.Top), new Point(g.Right, g.Bottom));

        protected Point[] GetPoints()
        {
            var points = new Point[_coordinates.Length / 2];
            for (int i = 0; i < points.Length; i++)
                points[i] = new Point(_coordinates[2 * i], _coordinates[2 * i + 1]);
            return points;
        }

        /// <summary>Applies the shared settings to a graphic whose geometry is already set, and draws it.</summary>
        protected T Restore<T>(T graphics) where T : GraphicsBase
        {
            graphics.ObjectColor = Color.FromArgb(_a, _r, _g, _b);
            graphics.LineWidth = _lineWidth;
            graphics.UseMultiColor = _useMultiColor;
            graphics.MetadataType = _metadataType == null ? null : Type.GetType(_metadataType, false);
            graphics.RefreshDrawing();
            return graphics;
        }

        protected T RestoreBounds<T>(T graphics) where T : GraphicsRectangleBase
        {
            Point[] corners = GetPoints();
            graphics.Left = corners[0].X;
            graphics.Top = corners[0].Y;
            graphics.Right = corners[1].X;
            graphics.Bottom = corners[1].Y;
            return Restore(graphics);
        }
    }

    [Serializable]
    public class PropertiesGraphicsRectangle : PropertiesGraphicsBase
    {
        public PropertiesGraphicsRectangle(GraphicsRectangle graphics) : base(graphics, Bounds(graphics)) { }

        public override GraphicsBase CreateGraphics() => RestoreBounds(new GraphicsRectangle());
    }

    [Serializable]
    public class PropertiesGraphicsEllipse : PropertiesGraphicsBase
    {
        public PropertiesGraphicsEllipse(GraphicsEllipse graphics) : base(graphics, Bounds(graphics)) { }

        public override GraphicsBase CreateGraphics() => RestoreBounds(new GraphicsEllipse());
    }

    [Serializable]
    public class PropertiesGraphicsLine : PropertiesGraphicsBase
    {
        public PropertiesGraphicsLine(GraphicsLine graphics) : base(graphics, Flatten(graphics.Start, graphics.End)) { }

        public override GraphicsBase CreateGraphics()
        {
            Point[] ends = GetPoints();
            return Restore(new GraphicsLine { Start = ends[0], End = ends[1] });
        }
    }

    [Serializable]
    public class PropertiesGraphicsPolyLine : PropertiesGraphicsBase
    {
        private double _actualScale;

        public PropertiesGraphicsPolyLine(GraphicsPolyLine graphics) : base(graphics, Flatten(graphics.GetPoints()))
        {
            _actualScale = graphics.ActualScale;
        }

        public override GraphicsBase CreateGraphics() => RestorePoints(new GraphicsPolyLine());

        protected GraphicsBase RestorePoints(GraphicsPolyLine graphics)
        {
            graphics.Fill(GetPoints(), graphics.LineWidth, graphics.ObjectColor, _actualScale);
            return Restore(graphics);
        }
    }

    [Serializable]
    public class PropertiesGraphicsMultiPointLine : PropertiesGraphicsPolyLine
    {
        public PropertiesGraphicsMultiPointLine(GraphicsMultiPointLine graphics) : base(graphics) { }

        public override GraphicsBase CreateGraphics() => RestorePoints(new GraphicsMultiPointLine());
    }

    [Serializable]
    public class PropertiesGraphicsImage : PropertiesGraphicsBase
    {
        private byte[] _png;

        /// <summary>The image must be a BitmapSource (e.g. a BitmapImage); it is kept as PNG bytes.</summary>
        public PropertiesGraphicsImage(GraphicsImage graphics) : base(graphics, Bounds(graphics))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)graphics.ImageSource));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                _png = stream.ToArray();
            }
        }

        public override GraphicsBase CreateGraphics()
        {
            BitmapFrame image;
            using (var stream = new MemoryStream(_png))
                image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (image.CanFreeze)
                image.Freeze();
            return RestoreBounds(new GraphicsImage(image));
        }
    }
}
