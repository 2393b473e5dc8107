using System.Windows;
using System.Windows.Media;

namespace TorriBex.Views
{
    /// <summary>
    /// Hosts the tracing view over the patient's ceph image, with the case header for paper mode.
    /// </summary>
    public partial class DrawingLabWindow : Window
    {
        public DrawingLabWindow(ImageSource? radiograph, string caseName, string caseId, Window? owner = null)
        {
            InitializeComponent();
            if (owner != null) Owner = owner;
            drawingContent.Radiograph = radiograph;
            drawingContent.CaseName = caseName;
            drawingContent.CaseId = caseId;
        }
    }
}
