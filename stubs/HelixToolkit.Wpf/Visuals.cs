// Plain stand-in for HelixToolkit.Wpf's helper visuals (the package is not served here): each builds
// ordinary WPF meshes from its properties.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Point3DExtensions
    {
        public static double DistanceTo(this Point3D p1, Point3D p2) => (p2 - p1).Length;
    }

    /// <summary>A sphere mesh around Center.</summary>
    public class SphereVisual3D : ModelVisual3D
    {
        private Point3D _center;
        private double _radius = 1;
        private Brush _fill = Brushes.Blue;

        public SphereVisual3D() => Rebuild();

        /// <summary>
        /// These are plain CLR properties that rebuild the mesh on set, unlike HelixToolkit, where
        /// they are dependency properties; here they cannot be targets of a binding or a style.
        /// </summary>
        public Point3D Center { get => _center; set { _center = value; Rebuild(); } }
        public double Radius { get => _radius; set { _radius = value; Rebuild(); } }
        public Brush Fill { get => _fill; set { _fill = value; Rebuild(); } }

        private void Rebuild()
        {
            // The mesh here is fixed at 16 slices by 8 stacks. The real SphereVisual3D takes its
            // divisions from its ThetaDiv and PhiDiv properties, and this stub has neither.
            const int slices = 16, stacks = 8;
            var mesh = new MeshGeometry3D();
            for (int i = 0; i <= stacks; i++)
            {
                double phi = Math.PI * i / stacks;
                for (int j = 0; j <= slices; j++)
                {
                    double theta = 2 * Math.PI * j / slices;
                    var n = new Vector3D(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi));
                    mesh.Positions.Add(_center + n * _radius);
                    mesh.Normals.Add(n);
                }
            }
            for (int i = 0; i < stacks; i++)
                for (int j = 0; j < slices; j++)
                {
                    int a = i * (slices + 1) + j, b = a + slices + 1;
                    mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(a + 1);
                    mesh.TriangleIndices.Add(a + 1); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(b + 1);
                }
            Content = new GeometryModel3D(mesh, new DiffuseMaterial(_fill));
        }
    }

    /// <summary>Line segments (Points taken in pairs) drawn as thin square tubes.</summary>
    public class LinesVisual3D : ModelVisual3D
    {
        private Color _color = Colors.Black;
        private double _thickness = 1;

        public LinesVisual3D()
        {
            Points.Changed += (_, _) => Rebuild();
        }

        public Point3DCollection Points { get; } = new();
        public Color Color { get => _color; set { _color = value; Rebuild(); } }
        public double Thickness { get => _thickness; set { _thickness = value; Rebuild(); } }

        private void Rebuild()
        {
            var mesh = new MeshGeometry3D();
            // Thickness is in screen pixels in the real toolkit; here a tenth of it is used as model units.
            double half = _thickness * 0.05;
            for (int i = 0; i + 1 < Points.Count; i += 2)
            {
                Point3D p1 = Points[i], p2 = Points[i + 1];
                Vector3D dir = p2 - p1;
                if (dir.Length == 0) continue;
                Vector3D side = Vector3D.CrossProduct(dir, Math.Abs(dir.Z) < 0.9 * dir.Length ? new Vector3D(0, 0, 1) : new Vector3D(0, 1, 0));
                side.Normalize();
                Vector3D up = Vector3D.CrossProduct(side, dir);
                up.Normalize();
                side *= half; up *= half;
                Vector3D[] corners = { side + up, -side + up, -side - up, side - up };
                int start = mesh.Positions.Count;
                foreach (var c in corners) { mesh.Positions.Add(p1 + c); mesh.Positions.Add(p2 + c); }
                for (int k = 0; k < 4; k++)
                {
                    int a = start + 2 * k, b = start + 2 * ((k + 1) % 4);
                    mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(a + 1);
                    mesh.TriangleIndices.Add(a + 1); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(b + 1);
                }
            }
            var brush = new SolidColorBrush(_color);
            Content = new GeometryModel3D(mesh, new EmissiveMaterial(brush)) { BackMaterial = new EmissiveMaterial(brush) };
        }
    }

    /// <summary>Text on a flat quad at Position, facing the default camera (+Z).</summary>
    public class BillboardTextVisual3D : ModelVisual3D
    {
        private string _text = "";
        private Point3D _position;
        private Brush _foreground = Brushes.Black;
        private Brush? _background;
        private double _fontSize = 12;
        private FontWeight _fontWeight = FontWeights.Normal;
        private Thickness _padding;
        private double _heightFactor = 1;

        public BillboardTextVisual3D() => Rebuild();

        public string Text { get => _text; set { _text = value; Rebuild(); } }
        public Point3D Position { get => _position; set { _position = value; Rebuild(); } }
        public Brush Foreground { get => _foreground; set { _foreground = value; Rebuild(); } }
        public Brush? Background { get => _background; set { _background = value; Rebuild(); } }
        public double FontSize { get => _fontSize; set { _fontSize = value; Rebuild(); } }
        public FontWeight FontWeight { get => _fontWeight; set { _fontWeight = value; Rebuild(); } }
        public Thickness Padding { get => _padding; set { _padding = value; Rebuild(); } }
        public double HeightFactor { get => _heightFactor; set { _heightFactor = value; Rebuild(); } }
        /// <summary>
        /// Rebuild never reads DepthOffset, so the quad always sits exactly at Position. In
        /// HelixToolkit this property shifts the text toward the camera.
        /// </summary>
        public double DepthOffset { get; set; }

        private void Rebuild()
        {
            var block = new TextBlock { Text = _text, Foreground = _foreground, FontSize = _fontSize, FontWeight = _fontWeight };
            var border = new Border { Child = block, Background = _background, Padding = _padding };
            border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size size = border.DesiredSize;
            // Screen pixels become model units at a tenth of their size.
            double w = Math.Max(size.Width, 1) * 0.1 * _heightFactor, h = Math.Max(size.Height, 1) * 0.1 * _heightFactor;
            var mesh = new MeshGeometry3D
            {
                Positions = new Point3DCollection
                {
                    new(_position.X - w / 2, _position.Y - h / 2, _position.Z), new(_position.X + w / 2, _position.Y - h / 2, _position.Z),
                    new(_position.X + w / 2, _position.Y + h / 2, _position.Z), new(_position.X - w / 2, _position.Y + h / 2, _position.Z)
                },
                TextureCoordinates = new PointCollection { new(0, 1), new(1, 1), new(1, 0), new(0, 0) },
                TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
            };
            var material = new EmissiveMaterial(new VisualBrush(border));
            Content = new GeometryModel3D(mesh, material) { BackMaterial = material };
        }
    }
}
