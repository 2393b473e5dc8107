/*
 * Replaces the system message box with a themed modal window whose layout direction, icon and
 * button labels follow the current app language. The constructor fills in the texts and maps the
 * image kind to an icon and colour. It then builds one button per possible outcome through
 * AddButton; pressing a button stores its outcome in Result and closes the window. Show wraps
 * construction and ShowDialog, so callers get the chosen result back synchronously, the same way
 * they would from MessageBox.Show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorriBex.Views
{
    /// <summary>
    /// Custom themed MessageBox service to override native Windows styling.
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Stays at MessageBoxResult.None, the enum default, if the window closes without a button
        /// being pressed.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        public CustomMessageBox(string message, string title, MessageBoxButton button, MessageBoxImage image)
        {
            InitializeComponent();
            
            txtMessage.Text = message;
            txtTitle.Text = title;
            // A null language is treated as Arabic, so the window defaults to right-to-left with
            // Arabic labels.
            string lang = (TorriBex.Services.TranslationManager.Instance.CurrentLang ?? "ar");
            this.FlowDirection = lang == "ar" ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            
            // Icon Mapping based on type
            switch (image)
            {
                // Error shares its enum value with Hand and Stop, so those also get this icon;
                // likewise Warning covers Exclamation and Information covers Asterisk.
                case MessageBoxImage.Error:
                    IconBadge.Kind = MaterialDesignThemes.Wpf.PackIconKind.Error;
                    IconBadge.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                    break;
                case MessageBoxImage.Warning:
                    IconBadge.Kind = MaterialDesignThemes.Wpf.PackIconKind.Warning;
                    IconBadge.Foreground = new SolidColorBrush(Color.FromRgb(250, 204, 21));
                    break;
                case MessageBoxImage.Question:
                    IconBadge.Kind = MaterialDesignThemes.Wpf.PackIconKind.HelpCircle;
                    IconBadge.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                    break;
                case MessageBoxImage.Information:
                    IconBadge.Kind = MaterialDesignThemes.Wpf.PackIconKind.InformationOutline;
                    IconBadge.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                    break;
                // None, the default image in Show, collapses the icon entirely instead of showing
                // a blank badge.
                default:
                    IconBadge.Visibility = Visibility.Collapsed;
                    break;
            }

            // Any language code other than "ar" gets English button labels.
            bool isArabic = lang == "ar";

            // Translate and Create Buttons based on configuration
            switch (button)
            {
                // The first button in each set is marked primary, which only changes its
                // background colour here.
                case MessageBoxButton.OK:
                    AddButton(isArabic ? "موافق" : "OK", MessageBoxResult.OK, true);
                    break;
                case MessageBoxButton.OKCancel:
                    AddButton(isArabic ? "موافق" : "OK", MessageBoxResult.OK, true);
                    AddButton(isArabic ? "إلغاء" : "Cancel", MessageBoxResult.Cancel, false);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(isArabic ? "نعم" : "Yes", MessageBoxResult.Yes, true);
                    AddButton(isArabic ? "لا" : "No", MessageBoxResult.No, false);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton(isArabic ? "نعم" : "Yes", MessageBoxResult.Yes, true);
                    AddButton(isArabic ? "لا" : "No", MessageBoxResult.No, false);
                    AddButton(isArabic ? "إلغاء" : "Cancel", MessageBoxResult.Cancel, false);
                    break;
            }
        }

        /// <summary>
        /// Each button is appended to btnPanel in call order, so the order of the AddButton calls
        /// sets the on-screen order, mirrored when the flow is right-to-left.
        /// </summary>
        private void AddButton(string text, MessageBoxResult result, bool isPrimary)
        {
            var btn = new Button
            {
                Content = text,
                Width = 90,
                Height = 35,
                Margin = new Thickness(5, 0, 5, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = isPrimary ? new SolidColorBrush(Color.FromRgb(45, 212, 191)) : new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                FontSize = 14,
                FontWeight = FontWeights.Bold
            };

            // Modern rounded button styling template
            btn.Resources.Add(typeof(Border), new Style(typeof(Border))
            {
                Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(6)) }
            });

            // The lambda captures this button's own result, and Result is set before Close so that
            // Show reads it after ShowDialog returns.
            btn.Click += (s, e) =>
            {
                Result = result;
                this.Close();
            };

            btnPanel.Children.Add(btn);
        }

        // Static public helper API matching System.Windows.MessageBox.Show calling conventions.
       public static MessageBoxResult Show(string message, string title = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        {
            // ShowDialog blocks the caller until the window closes.
            var msgBox = new CustomMessageBox(message, title, button, image);
            msgBox.ShowDialog(); 
            // Returns None if the user closed the window without pressing a button.
            return msgBox.Result;
        }
    }
}
