/*
 * Lets the user trace lines over a radiograph by clicking points onto a canvas, with every stroke
 * drawn in one fixed colour and thickness. Left clicks append points to a single active polyline,
 * which is created on the first click. The lock button drops that reference, so the next click
 * starts a new polyline while earlier ones stay on the canvas. The radiograph can be swapped for a
 * paper background that shows the case details, its opacity follows a slider, and the case name,
 * id and image are set from outside through properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorriBex.Views
{
    /// <summary>
    /// Clean Tracing Studio view — enforced uniform red tracing.
    /// </summary>
    public partial class DrawingLabView : UserControl
    {
        /// <summary>
        /// Null means no stroke is in progress, and the next left click creates one.
        /// </summary>
        private Polyline? _currentActivePolyline;
        private readonly Brush _enforcedTracingBrush = Brushes.Crimson;
        private readonly double _enforcedStrokeThickness = 3.5;

        public DrawingLabView()
        {
            InitializeComponent();
            txtSystemStatus.Text = "الحالة: نظام التتبع الموحد نشط باللون الأحمر.";
        }

        private void btnLockCurrentLine_Click(object sender, RoutedEventArgs e)
        {
            // Wipes the previous completed line pointer to initiate a fresh stroke
            if (_currentActivePolyline != null)
            {
                _currentActivePolyline = null; // Break reference. The finished line stays on the canvas.
                txtSystemStatus.Text = "الحالة: تم تثبيت وحفظ الخط السابق بنجاح. انقر لبدء خط منفصل.";
            }
        }

        private void DrawingCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button draws; each click adds a straight segment from the previous
            // point, so lines are built from clicks rather than drags.
            if (e.ChangedButton == MouseButton.Left)
            {
                Point clickPos = e.GetPosition(DrawingCanvas);

                // Initialization of a single active tracing stroke
                if (_currentActivePolyline == null)
                {
                    _currentActivePolyline = new Polyline
                    {
                        Stroke = _enforcedTracingBrush,
                        StrokeThickness = _enforcedStrokeThickness,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round
                    };

                    // Added to the canvas as soon as it is created, so each point appended later
                    // renders right away.
                    DrawingCanvas.Children.Add(_currentActivePolyline);
                }

                _currentActivePolyline.Points.Add(clickPos);
            }
        }

        // Metadata Binding Bridges (Direct UI sync from window parent scope)
        public string CaseName { get => txtCaseName.Text; set => txtCaseName.Text = value; }
        /// <summary>
        /// The getter strips the prefix the setter adds; setting "42" stores "ID: 42" and reading
        /// it back gives "42". Replace removes every occurrence of the prefix, not just the leading
        /// one.
        /// </summary>
        public string CaseId { get => txtCaseId.Text.Replace("ID: ", ""); set => txtCaseId.Text = "ID: " + value; }
        /// <summary>
        /// Setting this only changes the image source; visibility is still controlled by the hide
        /// toggle.
        /// </summary>
        public ImageSource? Radiograph { get => imgRadiographUnderlay.Source; set => imgRadiographUnderlay.Source = value; }

        /// <summary>
        /// Starts false, so the first press of the toggle hides the radiograph.
        /// </summary>
        private bool _isRadiographHidden = false;

        private void btnHideRadiograph_Click(object sender, RoutedEventArgs e)
        {
            _isRadiographHidden = !_isRadiographHidden;
            // Each branch sets the image, paper and header visibility together, so exactly one of
            // the radiograph and the paper is shown at a time.
            if (_isRadiographHidden)
            {
                imgRadiographUnderlay.Visibility = Visibility.Collapsed;
                rectPaperBackground.Visibility = Visibility.Visible;
                
                // 🏥 ALWAYS show clinic header on print-friendly paper
                panelCaseInfo.Visibility = Visibility.Visible;
                
                btnHideRadiograph.Background = new SolidColorBrush(Color.FromRgb(0, 122, 204));
                btnHideRadiograph.Foreground = Brushes.White;
                btnHideRadiograph.Content = "📄 إظهار الأشعة";
            }
            else
            {
                imgRadiographUnderlay.Visibility = Visibility.Visible;
                rectPaperBackground.Visibility = Visibility.Collapsed;
                
                // 🩻 Hide header over the radiograph
                panelCaseInfo.Visibility = Visibility.Collapsed;
                
                btnHideRadiograph.Background = new SolidColorBrush(Color.FromRgb(45, 47, 63));
                btnHideRadiograph.Foreground = new SolidColorBrush(Color.FromRgb(162, 165, 185));
                btnHideRadiograph.Content = "🖼 إخفاء الأشعة";
            }
        }

        private void sldImageOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider ValueChanged can fire during InitializeComponent, before the image field is
            // assigned, so the null check prevents a crash at load.
            if (imgRadiographUnderlay != null)
            {
                // The slider value is used directly as opacity, which WPF treats on a 0 to 1
                // scale.
                imgRadiographUnderlay.Opacity = e.NewValue;
            }
        }
    }
}
