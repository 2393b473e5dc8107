// Plain stand-in for HelixToolkit.Wpf (a 3D renderer; the package is not served here). It hosts WPF's
// own Viewport3D, so models show, hit tests reach the meshes and RenderTargetBitmap draws it; the
// mouse gestures are stored but drive nothing.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    /// <summary>An ItemsControl whose items and children are the 3D visuals of a hosted Viewport3D.</summary>
    public class HelixViewport3D : ItemsControl
    {
        private readonly Viewport3D _viewport = new();
        private readonly Border _host;

        public HelixViewport3D()
        {
            _viewport.Camera = CreateDefaultCamera();
            // The hosted viewport is the only visual child, so no ItemsControl template is built.
            Template = null;
            // A transparent background lets the control take mouse input over empty space.
            _host = new Border { Background = Brushes.Transparent, Child = _viewport };
            AddVisualChild(_host);
            Loaded += (_, _) => { if (ZoomExtentsWhenLoaded) ZoomExtents(); };
        }

        public Visual3DCollection Children => _viewport.Children;

        public ProjectionCamera Camera
        {
            get => (ProjectionCamera)_viewport.Camera;
            set => _viewport.Camera = value;
        }

        public MouseGesture? RotateGesture { get; set; }
        public MouseGesture? PanGesture { get; set; }
        public MouseGesture? ZoomGesture { get; set; }
        public Point3D FixedRotationPoint { get; set; }
        public bool ShowViewCube { get; set; }
        public bool ZoomExtentsWhenLoaded { get; set; }

        /// <summary>Keeps the viewport's children in step with Items.</summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                _viewport.Children.Clear();
                foreach (var item in Items)
                    if (item is Visual3D v) _viewport.Children.Add(v);
                return;
            }
            if (e.OldItems != null)
                foreach (var item in e.OldItems)
                    if (item is Visual3D v) _viewport.Children.Remove(v);
            if (e.NewItems != null)
                foreach (var item in e.NewItems)
                    if (item is Visual3D v) _viewport.Children.Add(v);
        }

        /// <summary>Moves the camera back along its look direction until the whole scene fits the view.</summary>
        public void ZoomExtents(double animationTime = 0)
        {
            Rect3D bounds = Rect3D.Empty;
            foreach (var child in _viewport.Children)
                bounds.Union(VisualTreeHelper.GetDescendantBounds(child));
            if (bounds.IsEmpty || Camera is not PerspectiveCamera camera) return;

            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            double radius = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2;
            double distance = radius / Math.Sin(camera.FieldOfView * Math.PI / 360);
            Vector3D look = camera.LookDirection;
            look.Normalize();
            camera.Position = center - look * distance;
            camera.LookDirection = look * distance;
        }

        public void ResetCamera()
        {
            Camera = CreateDefaultCamera();
            ZoomExtents();
        }

        private static ProjectionCamera CreateDefaultCamera() =>
            new PerspectiveCamera(new Point3D(0, 0, 100), new Vector3D(0, 0, -100), new Vector3D(0, 1, 0), 45);

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _host;

        protected override Size MeasureOverride(Size constraint)
        {
            _host.Measure(constraint);
            return new Size(double.IsInfinity(constraint.Width) ? 0 : constraint.Width,
                            double.IsInfinity(constraint.Height) ? 0 : constraint.Height);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _host.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}
