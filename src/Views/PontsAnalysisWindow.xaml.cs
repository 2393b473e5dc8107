/*
 * Hosts the analysis view in a separate window, owned by the caller's window when one is given,
 * and loads the model folder once during construction.
 */
using System.Windows;
using TorriBex.Services;

namespace TorriBex.Views
{
    /// <summary>
    /// نافذة مستقلة لعرض تحليل بونت.
    /// </summary>
    public partial class PontsAnalysisWindow : Window
    {
        public PontsAnalysisWindow(string modelFolder, Window? owner = null)
        {
            InitializeComponent();

            if (owner != null) Owner = owner;

            pontsContent.LoadAnalysis(modelFolder);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
