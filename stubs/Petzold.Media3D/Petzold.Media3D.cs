// Stand-in for the Petzold.Media3D library (3D lines, wireframes and text for WPF), with only
// the members Axon calls. A plain renderer: each line segment becomes two crossed thin quads
// of Thickness width in a GeometryModel3D, text is the outline of the font's glyphs; Rounding
// is kept but line ends stay square.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Petzold.Media3D
{
    /// <summary>
    /// The line through two 3D points: the points a 2D viewport point covers.
    /// </summary>
    public struct LineRange
    {
        private Point3D point1;
        private Point3D point2;

        public LineRange(Point3D point1, Point3D point2)
        {
            this.point1 = point1;
            this.point2 = point2;
        }

        /// <summary>
        /// The point of the line at height z; a line parallel to the XY plane gives its first point.
        /// </summary>
        public Point3D PointFromZ(double z)
        {
            if (point1.Z == point2.Z)
                return point1;
            double t = (z - point1.Z) / (point2.Z - point1.Z);
            return point1 + t * (point2 - point1);
        }
    }

    public static class ViewportInfo
    {
        /// <summary>
        /// Turns a point of the viewport into the 3D line under it, for an orthographic camera;
        /// false for any other camera or an empty viewport.
        /// </summary>
        public static bool Point2DtoPoint3D(Viewport3D viewport, Point point, out LineRange range)
        {
            range = new LineRange();
            OrthographicCamera camera = viewport.Camera as OrthographicCamera;
            // Only an orthographic camera is mapped here. A perspective camera makes this stub
            // return false, while the library maps viewport points through perspective cameras
            // too.
            if (camera == null || viewport.ActualWidth == 0 || viewport.ActualHeight == 0)
                return false;

            Vector3D look = camera.LookDirection;
            look.Normalize();
            Vector3D right = Vector3D.CrossProduct(look, camera.UpDirection);
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, look);

            double scale = camera.Width / viewport.ActualWidth;
            Point3D near = camera.Position
                + right * ((point.X - viewport.ActualWidth / 2) * scale)
                + up * ((viewport.ActualHeight / 2 - point.Y) * scale);

            Matrix3D matrix = camera.Transform == null ? Matrix3D.Identity : camera.Transform.Value;
            range = new LineRange(matrix.Transform(near), matrix.Transform(near + look));
            return true;
        }
    }

    public enum Font
    {
        Modern
    }

    /// <summary>
    /// A ModelVisual3D whose Content is the GeometryModel3D of its lines.
    /// </summary>
    public abstract class WireBase : ModelVisual3D
    {
        private Color color = Colors.Black;
        private double thickness = 1;

        protected WireBase()
        {
            Content = new GeometryModel3D(new MeshGeometry3D(), null);
            Rebuild();
        }

        public Color Color
        {
            get { return color; }
            set { color = value; Rebuild(); }
        }

        /// <summary>
        /// Thickness is a width in model units here, so lines widen and narrow as the camera zooms.
        /// The library instead rebuilds its lines each frame to keep this width in screen pixels.
        /// </summary>
        public double Thickness
        {
            get { return thickness; }
            set { thickness = value; Rebuild(); }
        }

        public int Rounding { get; set; }

        /// <summary>
        /// The segments to draw, as pairs of points.
        /// </summary>
        protected abstract Point3DCollection Segments();

        protected void Rebuild()
        {
            MeshGeometry3D mesh = new MeshGeometry3D();
            Point3DCollection segments = Segments();
            for (int i = 0; segments != null && i + 1 < segments.Count; i += 2)
            {
                Vector3D direction = segments[i + 1] - segments[i];
                Vector3D side = Vector3D.CrossProduct(direction, new Vector3D(0, 0, 1));
                if (side.Length == 0)
                    side = Vector3D.CrossProduct(direction, new Vector3D(1, 0, 0));
                side.Normalize();
                Vector3D across = Vector3D.CrossProduct(direction, side);
                across.Normalize();
                AddQuad(mesh, segments[i], segments[i + 1], side * (thickness / 2));
                AddQuad(mesh, segments[i], segments[i + 1], across * (thickness / 2));
            }
            GeometryModel3D model = (GeometryModel3D)Content;
            DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(color));
            model.Geometry = mesh;
            model.Material = material;
            model.BackMaterial = material;
        }

        private static void AddQuad(MeshGeometry3D mesh, Point3D start, Point3D end, Vector3D offset)
        {
            int first = mesh.Positions.Count;
            mesh.Positions.Add(start - offset);
            mesh.Positions.Add(start + offset);
            mesh.Positions.Add(end + offset);
            mesh.Positions.Add(end - offset);
            foreach (int index in new int[] { 0, 1, 2, 0, 2, 3 })
                mesh.TriangleIndices.Add(first + index);
        }
    }

    public class WireLines : WireBase
    {
        private Point3DCollection lines;

        public Point3DCollection Lines
        {
            get { return lines; }
            set { lines = value; Rebuild(); }
        }

        protected override Point3DCollection Segments()
        {
            return lines;
        }
    }

    public class WirePolyline : WireBase
    {
        private Point3DCollection points;

        public Point3DCollection Points
        {
            get { return points; }
            set { points = value; Rebuild(); }
        }

        protected override Point3DCollection Segments()
        {
            Point3DCollection segments = new Point3DCollection();
            for (int i = 0; points != null && i + 1 < points.Count; i++)
            {
                segments.Add(points[i]);
                segments.Add(points[i + 1]);
            }
            return segments;
        }
    }

    /// <summary>
    /// The edges of every triangle of a mesh.
    /// </summary>
    public class WireFrame : WireBase
    {
        private Point3DCollection positions;
        private Int32Collection triangleIndices;

        public Point3DCollection Positions
        {
            get { return positions; }
            set { positions = value; Rebuild(); }
        }

        public Int32Collection TriangleIndices
        {
            get { return triangleIndices; }
            set { triangleIndices = value; Rebuild(); }
        }

        protected override Point3DCollection Segments()
        {
            Point3DCollection segments = new Point3DCollection();
            if (positions == null || triangleIndices == null)
                return segments;
            for (int i = 0; i + 2 < triangleIndices.Count; i += 3)
            {
                for (int edge = 0; edge < 3; edge++)
                {
                    segments.Add(positions[triangleIndices[i + edge]]);
                    segments.Add(positions[triangleIndices[i + (edge + 1) % 3]]);
                }
            }
            return segments;
        }
    }

    /// <summary>
    /// Text drawn as the outlines of its glyphs, in the plane of BaselineDirection and UpDirection
    /// through Origin.
    /// </summary>
    public class WireText : WireBase
    {
        private string text = "";
        private Font font;
        private double fontSize = 1;
        private Point3D origin;
        private VerticalAlignment verticalAlignment;
        private HorizontalAlignment horizontalAlignment;
        private Vector3D baselineDirection = new Vector3D(1, 0, 0);
        private Vector3D upDirection = new Vector3D(0, 1, 0);

        public Font Font { get { return font; } set { Set(ref font, value); } }
        public double FontSize { get { return fontSize; } set { Set(ref fontSize, value); } }
        public Point3D Origin { get { return origin; } set { Set(ref origin, value); } }
        public VerticalAlignment VerticalAlignment { get { return verticalAlignment; } set { Set(ref verticalAlignment, value); } }
        public HorizontalAlignment HorizontalAlignment { get { return horizontalAlignment; } set { Set(ref horizontalAlignment, value); } }
        public Vector3D BaselineDirection { get { return baselineDirection; } set { Set(ref baselineDirection, value); } }
        public Vector3D UpDirection { get { return upDirection; } set { Set(ref upDirection, value); } }
        public string Text { get { return text; } set { Set(ref text, value ?? ""); } }

        private void Set<T>(ref T field, T value)
        {
            field = value;
            Rebuild();
        }

        protected override Point3DCollection Segments()
        {
            Point3DCollection segments = new Point3DCollection();
            if (text.Length == 0)
                return segments;

            // The Font value is used as the name of a system typeface whose glyph outlines are
            // traced. The library instead draws each character from the strokes of its own
            // built-in line fonts.
            FormattedText formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(Font.ToString()), FontSize, Brushes.Black, 1.0);
            double x = HorizontalAlignment == HorizontalAlignment.Center ? -formatted.Width / 2
                : HorizontalAlignment == HorizontalAlignment.Right ? -formatted.Width : 0;
            double y = VerticalAlignment == VerticalAlignment.Center ? -formatted.Height / 2
                : VerticalAlignment == VerticalAlignment.Bottom ? -formatted.Height : 0;
            PathGeometry outline = formatted.BuildGeometry(new Point(x, y)).GetFlattenedPathGeometry();

            Vector3D baseline = BaselineDirection;
            baseline.Normalize();
            Vector3D up = UpDirection;
            up.Normalize();
            foreach (PathFigure figure in outline.Figures)
            {
                Point previous = figure.StartPoint;
                foreach (PathSegment segment in figure.Segments)
                {
                    PointCollection points = segment is PolyLineSegment
                        ? ((PolyLineSegment)segment).Points
                        : new PointCollection { ((LineSegment)segment).Point };
                    foreach (Point point in points)
                    {
                        segments.Add(Origin + baseline * previous.X - up * previous.Y);
                        segments.Add(Origin + baseline * point.X - up * point.Y);
                        previous = point;
                    }
                }
            }
            return segments;
        }
    }
}
