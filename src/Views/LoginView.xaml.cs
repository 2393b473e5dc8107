/*
 * Runs a login screen that checks a typed username and password against the Users table, then
 * checks the license status to pick which screen the main window shows next. Labels, error text
 * and a scrolling message come from a six-language local dictionary. The language is taken from
 * the shared TranslationManager and refreshed whenever it changes, and only Arabic uses
 * right-to-left layout. The constructor starts the ECG and title animations at once, while the
 * marquee waits for Loaded because it measures the canvas width. On success the matched user is
 * stored in AppSession and the current-user service before the main window navigates to the
 * dashboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using TorriBex.Data;
using TorriBex.Models;
using System.Linq;
using System;
using TorriBex.Services;
using System.IO;
using TorriBex.Helpers;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace TorriBex.Views
{
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// Used for the user lookup at login and, in the constructor, to decide whether the
        /// account-creation button is shown.
        /// </summary>
        private readonly AppDbContext _dbContext;
        private readonly ICurrentUserService _currentUserService;
        /// <summary>
        /// Receives every navigation request made here: dashboard, welcome, first-run setup and the
        /// license screens.
        /// </summary>
        private readonly MainWindow _mainWindow;

        // قاموس الترجمة المحلي الشامل لشاشة تسجيل الدخول بكامل أبعادها
        private readonly Dictionary<string, Dictionary<string, string>> _localTranslations = new()
        {
            ["ar"] = new()
            {
                { "Title", "تسجيل الدخول" },
                { "Subtitle", "أدخل اسم المستخدم وكلمة المرور للوصول إلى المنظومة" },
                { "UserLabel", "اسم المستخدم" },
                { "PassLabel", "كلمة المرور" },
                { "BtnLogin", "دخول" },
                { "ErrEmptyUser", "الرجاء إدخال اسم المستخدم" },
                { "ErrInvalid", "اسم المستخدم أو كلمة المرور غير صحيحة" },
                { "ErrDb", "حدث خطأ في الاتصال بقاعدة البيانات" },
                { "BackToWelcome", "العودة للواجهة الرئيسية" },
                { "CreateAccount", "أو فتح حساب طبيب جديد" },
                { "Marquee", "الزملاء الأعزاء في مجتمع طب الأسنان  |  تفخر شركة الأفق الرقمي بتقديم هذه المنصة الرقمية الاحترافية، والمصممة خصيصًا للتحليل التشخيصي عالي الدقة والقياسات المترية في تقويم الأسنان وتحليل قياسات الرأس (Cephalometrics)  |  نتمنى لكم دوام التميز والنجاح في ممارساتكم السريرية اليومية  |  مع أطيب تحيات المطورين:  د. سامي حداد  |  د. كريم ناصر  |  م. عمر فاروق  |  جميع حقوق النشر محفوظة © لشركة الأفق الرقمي." }
            },
            ["en"] = new()
            {
                { "Title", "Login" },
                { "Subtitle", "Enter your username and password to access the system" },
                { "UserLabel", "Username" },
                { "PassLabel", "Password" },
                { "BtnLogin", "Login" },
                { "ErrEmptyUser", "Please enter username" },
                { "ErrInvalid", "Invalid username or password" },
                { "ErrDb", "Database connection error" },
                { "BackToWelcome", "Back to Welcome Screen" },
                { "CreateAccount", "Or Create New Doctor Account" },
                { "Marquee", "Dear Colleagues in the Dental Community  |  Digital Horizon Ltd. proudly presents this professional digital platform, engineered specifically for high-precision diagnostic analysis and metric measurements in orthodontics and cephalometrics  |  We wish you continued excellence and success in your daily clinical practices  |  With the warmest compliments of the developers:  Dr. Sami Haddad  |  Dr. Karim Nasser  |  Eng. Omar Farouk  |  All copyrights reserved © Digital Horizon Ltd." }
            },
            ["fr"] = new()
            {
                { "Title", "Connexion" },
                { "Subtitle", "Entrez votre nom d'utilisateur et votre mot de passe pour accéder au système" },
                { "UserLabel", "Nom d'utilisateur" },
                { "PassLabel", "Mot de passe" },
                { "BtnLogin", "Se connecter" },
                { "ErrEmptyUser", "Veuillez entrer le nom d'utilisateur" },
                { "ErrInvalid", "Nom d'utilisateur ou mot de passe invalide" },
                { "ErrDb", "Erreur de connexion à la base de données" },
                { "BackToWelcome", "Retour à l'écran d'accueil" },
                { "CreateAccount", "Ou Créer un nouveau compte médecin" },
                { "Marquee", "Chers collègues de la communauté dentaire  |  Digital Horizon Ltd. est fière de présenter cette plateforme numérique professionnelle, conçue spécifiquement pour l'analyse diagnostique de haute précision et les mesures métriques en orthodontie et en céphalométrie  |  Nous vous souhaitons une excellence et un succès continus dans vos pratiques cliniques quotidiennes  |  Avec les compliments les plus chaleureux des développeurs :  Dr. Sami Haddad  |  Dr. Karim Nasser  |  Ing. Omar Farouk  |  Tous droits réservés © Digital Horizon Ltd." }
            },
            ["es"] = new()
            {
                { "Title", "Iniciar Sesión" },
                { "Subtitle", "Ingrese su nombre de usuario y contraseña para acceder al sistema" },
                { "UserLabel", "Nombre de usuario" },
                { "PassLabel", "Contraseña" },
                { "BtnLogin", "Iniciar Sesión" },
                { "ErrEmptyUser", "Por favor ingrese el nombre de usuario" },
                { "ErrInvalid", "Nombre de usuario o contraseña no válidos" },
                { "ErrDb", "Error de conexión a la base de datos" },
                { "BackToWelcome", "Volver a la pantalla de inicio" },
                { "CreateAccount", "O Crear nueva cuenta de médico" },
                { "Marquee", "Estimados colegas de la comunidad dental | Digital Horizon Ltd. se enorgullece de presentar esta plataforma digital profesional, diseñada específicamente para el análisis de diagnóstico de alta precisión y las mediciones métricas en ortodoncia y cefalometría | Le deseamos excelencia y éxito continuos en sus prácticas clínicas diarias | Con los más cálidos saludos de los desarrolladores: Dr. Sami Haddad | Dr. Karim Nasser | Ing. Omar Farouk | Todos los derechos reservados © Digital Horizon Ltd." }
            },
            ["de"] = new()
            {
                { "Title", "Anmelden" },
                { "Subtitle", "Geben Sie Ihren Benutzernamen und Ihr Passwort ein, um auf das System zuzugreifen" },
                { "UserLabel", "Benutzername" },
                { "PassLabel", "Passwort" },
                { "BtnLogin", "Anmelden" },
                { "ErrEmptyUser", "Bitte geben Sie einen Benutzernamen ein" },
                { "ErrInvalid", "Ungültiger Benutzername oder Passwort" },
                { "ErrDb", "Datenbankverbindungsfehler" },
                { "BackToWelcome", "Zurück zum Startbildschirm" },
                { "CreateAccount", "Oder ein neues Arztkonto erstellen" },
                { "Marquee", "Liebe Kollegen in der Dentalgemeinschaft | Digital Horizon Ltd. präsentiert stolz diese professionelle digitale Plattform, die speziell für hochpräzise diagnostische Analysen und metrische Messungen in der Kieferorthopädie und Kephalometrie entwickelt wurde | Wir wünschen Ihnen weiterhin Exzellenz und Erfolg in Ihrer täglichen klinischen Praxis | Mit den herzlichsten Grüßen der Entwickler: Dr. Sami Haddad | Dr. Karim Nasser | Ing. Omar Farouk | Alle Urheberrechte vorbehalten © Digital Horizon Ltd." }
            },
            ["tr"] = new()
            {
                { "Title", "Giriş Yap" },
                { "Subtitle", "Sisteme erişmek için kullanıcı adınızı ve şifrenizi girin" },
                { "UserLabel", "Kullanıcı Adı" },
                { "PassLabel", "Şifre" },
                { "BtnLogin", "Giriş Yap" },
                { "ErrEmptyUser", "Lütfen kullanıcı adını girin" },
                { "ErrInvalid", "Geçersiz kullanıcı adı veya şifre" },
                { "ErrDb", "Veritabanı bağlantı hatası" },
                { "BackToWelcome", "Ana Ekrana Dön" },
                { "CreateAccount", "Veya Yeni Doktor Hesabı Oluştur" },
                { "Marquee", "Diş Hekimliği Camiasındaki Değerli Meslektaşlarımız | Digital Horizon Ltd., ortodonti ve sefalometride yüksek hassasiyetli teşhis analizi ve metrik ölçümler için özel olarak tasarlanmış bu profesyonel dijital platformu gururla sunar | Günlük klinik uygulamalarınızda sürekli mükemmellik ve başarılar dileriz | Geliştiricilerden en içten saygılarla: Dr. Sami Haddad | Dr. Karim Nasser | Müh. Omar Farouk | Tüm telif hakları saklıdır © Digital Horizon Ltd." }
            }
        };

        public LoginView(MainWindow mainWindow, AppDbContext dbContext, ICurrentUserService currentUserService)
        {
            _dbContext = dbContext;
            _currentUserService = currentUserService;
            // InitializeComponent must run before LoadLogo, Focus and the animation starters,
            // because they all use named elements created from the XAML.
            InitializeComponent();
            _mainWindow = mainWindow;
            LoadLogo();
            this.txtUsername.Focus();
            StartEcgPulse();
            StartTitleShimmer();

            // Any() runs a database query during construction; with zero users the button stays
            // visible, so a first account can be made through first-run setup.
            if (_dbContext.Users.Any())
            {
                // إخفاء زر إنشاء حساب طبيب جديد عند وجود مستخدمين مسجلين في قاعدة البيانات
                btnCreateAccount.Visibility = Visibility.Collapsed;
            }

            // تفعيل الترجمة الكاملة ومراقبة تغيير اللغة
            this.Loaded += LoginView_Loaded;
            
            // لتهيئة اللغة بشكل استباقي ومزامنة الواجهة
            string activeLang = TranslationManager.Instance.CurrentLang ?? "ar";
            // The language falls back to Arabic when none is set, and the handler is attached only
            // after SwitchTo, so UpdateTexts is called directly below to fill the labels once.
            TranslationManager.Instance.SwitchTo(activeLang);

            TranslationManager.Instance.LanguageChanged += OnLanguageChanged;
            UpdateTexts();
            // Unloaded detaches the handlers added here, so the shared TranslationManager.Instance
            // keeps no reference to a discarded view.
            this.Unloaded += LoginView_Unloaded;
        }

        /// <summary>
        /// Starts the marquee only once the control is loaded, when the canvas can report a real
        /// ActualWidth.
        /// </summary>
        private void LoginView_Loaded(object sender, RoutedEventArgs e)
        {
            StartMarquee();
        }

        /// <summary>
        /// Called after a language switch; UpdateTexts then reads CurrentLang again and rewrites
        /// every label.
        /// </summary>
        private void OnLanguageChanged()
        {
            UpdateTexts();
        }

        /// <summary>
        /// Removes the Loaded, LanguageChanged and Unloaded handlers, so after this the view no
        /// longer follows language switches.
        /// </summary>
        private void LoginView_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= LoginView_Loaded;
            TranslationManager.Instance.LanguageChanged -= OnLanguageChanged;
            this.Unloaded -= LoginView_Unloaded;
        }

        /// <summary>
        /// The language is forceLang, else CurrentLang, else Arabic, and a code with no entry, such
        /// as "it", falls back to English. Each of the six entries holds the same eleven keys, so
        /// every indexer lookup below finds a value.
        /// </summary>
        private void UpdateTexts(string? forceLang = null)
        {
            string lang = forceLang ?? TranslationManager.Instance.CurrentLang ?? "ar";
            if (!_localTranslations.ContainsKey(lang)) lang = "en";
            var t = _localTranslations[lang];

            if (txtLoginTitle != null) txtLoginTitle.Text = t["Title"];
            if (txtLoginSubtitle != null) txtLoginSubtitle.Text = t["Subtitle"];
            if (txtUsernameLabel != null) txtUsernameLabel.Text = t["UserLabel"];
            if (txtPasswordLabel != null) txtPasswordLabel.Text = t["PassLabel"];
            if (btnLogin != null) btnLogin.Content = t["BtnLogin"];
            if (txtBack != null) txtBack.Text = t["BackToWelcome"];
            if (txtCreateAccount != null) txtCreateAccount.Text = t["CreateAccount"];

            // تحديث رسائل الخطأ إذا كانت ظاهرة على الشاشة
            if (txtError != null && txtError.Visibility == Visibility.Visible)
            {
                // The shown message is recognized by a fragment from any of the six languages, so
                // it can be rendered again in the new one; for example, "Invalid username or
                // password" becomes "Ungültiger Benutzername oder Passwort" after switching to
                // German. Text matching neither set of fragments is treated as the database error,
                // which replaces any appended exception detail with the bare ErrDb text.
                if (txtError.Text.Contains("اسم المستخدم أو") || txtError.Text.Contains("Invalid username") || txtError.Text.Contains("invalide") || txtError.Text.Contains("no válidos") || txtError.Text.Contains("Ungültiger") || txtError.Text.Contains("Geçersiz"))
                    txtError.Text = t["ErrInvalid"];
                else if (txtError.Text.Contains("الرجاء إدخال") || txtError.Text.Contains("Please enter") || txtError.Text.Contains("Veuillez entrer") || txtError.Text.Contains("Por favor ingrese") || txtError.Text.Contains("Bitte") || txtError.Text.Contains("Lütfen"))
                    txtError.Text = t["ErrEmptyUser"];
                else
                    txtError.Text = t["ErrDb"];
            }

            // Before Loaded, LoginView_Loaded starts the marquee; after it, the marquee text is
            // rebuilt in the new language and its width is measured again.
            if (IsLoaded)
            {
                StartMarquee(); // إعادة تشغيل الشريط بعد تغيير اللغة لحساب العرض الصحيح
            }
            // Only Arabic switches the whole control to right-to-left; every other language,
            // including the English fallback, uses left-to-right.
            FlowDirection = (lang == "ar") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Runs three endless storyboards on the ECG strip: a horizontal scroll of the trace, a
        /// sweeping cursor and an opacity flash on each beat.
        /// </summary>
        private void StartEcgPulse()
        {
            // 1. Continuous Scroll Animation (1 wave loop = 680px over 4 seconds for clinical speed)
            ecgLine.Opacity = 0.25; // Base wire opacity
            
            // The trace moves at 680 / 4 = 170 px per second, and on each repeat X snaps back to
            // 0.
            var scrollSb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            var scrollAnim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = -680,
                Duration = new Duration(TimeSpan.FromSeconds(4))
            };
            Storyboard.SetTarget(scrollAnim, ecgTransform);
            Storyboard.SetTargetProperty(scrollAnim, new PropertyPath("X"));
            scrollSb.Children.Add(scrollAnim);
            scrollSb.Begin();

            // 2. Clinical Sweep Cursor Animation
            var cursorSb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            // The cursor covers 344 px, from -2 to 342, in 2 seconds, about 172 px per second, and
            // jumps back to -2 on each repeat.
            var cursorAnim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = -2,
                To = 342,
                Duration = new Duration(TimeSpan.FromSeconds(2))
            };
            Storyboard.SetTarget(cursorAnim, ecgCursor);
            Storyboard.SetTargetProperty(cursorAnim, new PropertyPath("(Canvas.Left)"));
            cursorSb.Children.Add(cursorAnim);
            cursorSb.Begin();

            // 3. Clinical Heartbeat Pulse on ECG Path Opacity
            // Flashes brightly at the start of each beat and fades to the baseline by ~0.45s.
            var pulseSb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            // The explicit 2-second duration makes the beat period match the cursor sweep. Without
            // it the storyboard would last only as long as its last key frame, 0.45 s, and would
            // flash more than four times as often.
            pulseSb.Duration = new Duration(TimeSpan.FromSeconds(2));
            
            var pulseAnim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            // Opacity holds at 1.0 until 0.06 s, falls linearly to 0.25 by 0.45 s, and then holds
            // there until the next repeat; 0.25 is the same value set as the base opacity above,
            // so the line does not jump.
            pulseAnim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            pulseAnim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.06))));
            pulseAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.45))));
            
            Storyboard.SetTarget(pulseAnim, ecgLine);
            Storyboard.SetTargetProperty(pulseAnim, new PropertyPath("Opacity"));
            pulseSb.Children.Add(pulseAnim);
            pulseSb.Begin();
        }

        private void StartTitleShimmer()
        {
            // تأثير تلألؤ شريطي يمر فوق عنوان العلامة
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            
            // The gradient stop moves from -0.3 to 1.3, beyond the brush's 0 to 1 range, so the
            // bright band starts and ends off the title. With AutoReverse off, it restarts from
            // its starting offset every 2.5 seconds.
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = -0.3,
                To = 1.3,
                Duration = new Duration(TimeSpan.FromSeconds(2.5)),
                AutoReverse = false
            };
            Storyboard.SetTarget(anim, shimmerStop);
            Storyboard.SetTargetProperty(anim, new PropertyPath("Offset"));
            sb.Children.Add(anim);
            sb.Begin();
        }

        /// <summary>
        /// Builds the marquee text from three copies of the localized message joined by a spacer,
        /// measures it, and animates Canvas.Left across the canvas over a fixed 90 seconds. Any
        /// exception is logged and not rethrown.
        /// </summary>
        private void StartMarquee()
        {
            try
            {
                string lang = TranslationManager.Instance.CurrentLang ?? "ar";
                if (!_localTranslations.ContainsKey(lang)) lang = "en";
                
                string msg = _localTranslations[lang]["Marquee"];
                string spacer = "    â™¥    ";
                string content = msg + spacer + msg + spacer + msg;
                marqueeText.Text = content;
                // UpdateLayout forces a layout pass, so the new text and the canvas size are
                // current before they are read below.
                marqueeText.UpdateLayout();

                double canvasWidth = marqueeCanvas.ActualWidth;
                // ActualWidth is 0 before the canvas has been laid out, so a width of 1280 is
                // assumed in that case.
                if (canvasWidth <= 0) canvasWidth = 1280;

                // حساب عرض النص الدقيق بشكل ديناميكي لضبط سرعة الحركة وانزلاقه برفق دون قفزات
                double textWidth = new FormattedText(
                    content,
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface(marqueeText.FontFamily, marqueeText.FontStyle, marqueeText.FontWeight, marqueeText.FontStretch),
                    marqueeText.FontSize,
                    System.Windows.Media.Brushes.Black,
                    96).WidthIncludingTrailingWhitespace;

                // A width of 6000 is used if measuring gives nothing. Because the duration is
                // fixed, speed grows with text width: with a 1280 canvas and 6000 px of text, the
                // run covers 1330 + 6050 = 7380 px, about 82 px per second.
                if (textWidth <= 0) textWidth = 6000;

                // Arabic text enters from beyond the right edge and leaves past the left, while
                // every other language moves the opposite way, starting fully hidden on the left.
                // The 50 px margin keeps both ends just off screen.
                double startX = lang == "ar" ? canvasWidth + 50 : -textWidth - 50;
                double endX = lang == "ar" ? -textWidth - 50 : canvasWidth + 50;

                // ضبط الموضع الابتدائي خارج الشاشة
                Canvas.SetLeft(marqueeText, startX);

                // حركة انسيابية وسلسة عبر شريط موحد لمنع التعثر
                var anim = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = startX,
                    To = endX,
                    Duration = new Duration(TimeSpan.FromSeconds(90)), // سرعة هادئة واحترافية
                    RepeatBehavior = RepeatBehavior.Forever
                };

                // BeginAnimation replaces any earlier animation on Canvas.Left, so restarts after
                // a language change do not stack.
                marqueeText.BeginAnimation(Canvas.LeftProperty, anim);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(ex, "Handled exception");
            }
        }

        /// <summary>
        /// Loads the logo from the application's resources and, if that throws, from the same
        /// relative path under the base directory. When that file is also missing, the image keeps
        /// its previous source.
        /// </summary>
        private void LoadLogo()
        {
            try
            {
                imgLogo.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logos/ElvavoCeph_Logo.jpg", UriKind.Absolute));
            }
            catch
            {
                string cephLogo = SecurityHelper.SecurePathCombine(AppContext.BaseDirectory, "Assets", "logos", "ElvavoCeph_Logo.jpg");
                if (File.Exists(cephLogo))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(cephLogo, UriKind.Absolute);
                    // OnLoad reads the whole file at EndInit, so the file is not kept open after
                    // the bitmap is created.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    imgLogo.Source = bitmap;
                }
            }
        }

        /// <summary>
        /// Follows the same path as pressing Enter in the password box.
        /// </summary>
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            ValidateAndLogin();
        }

        private void txtUsername_GotFocus(object sender, RoutedEventArgs e)
        {
            // Highlights the username field while it has focus; a drop shadow with zero depth
            // spreads evenly on all sides, giving a glow rather than an offset shadow.
            usernameBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF)); // Glowing Surgical Cyan
            usernameBorder.Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 0,
                Color = Color.FromRgb(0x2D, 0xD4, 0xBF),
                Opacity = 0.35
            };
        }

        private void txtUsername_LostFocus(object sender, RoutedEventArgs e)
        {
            // Restores the resting border and removes the glow added on focus.
            usernameBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x3A, 0x52)); // Base border
            usernameBorder.Effect = null;
        }

        private void txtUsername_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the username box only moves focus to the password box and does not submit.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                txtPassword.Focus();
            }
        }

        private void txtPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the password box submits the form.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ValidateAndLogin();
            }
        }

        /// <summary>
        /// Swaps between the masked PasswordBox and a plain TextBox, copying the value across on
        /// each swap so both hold the same text; ValidateAndLogin reads whichever one is visible.
        /// </summary>
        private void TogglePasswordVisibility(object sender, RoutedEventArgs e)
        {
            if (btnTogglePassword.IsChecked == true)
            {
                // Show: toggle to visible plain text
                txtPasswordVisible.Text = txtPassword.Password;
                txtPassword.Visibility = Visibility.Collapsed;
                txtPasswordVisible.Visibility = Visibility.Visible;
                txtPasswordVisible.Focus();
                // Places the caret after the last character rather than selecting the text.
                txtPasswordVisible.Select(txtPasswordVisible.Text.Length, 0);
            }
            else
            {
                // Hide: toggle back to hidden password box
                txtPassword.Password = txtPasswordVisible.Text;
                txtPasswordVisible.Visibility = Visibility.Collapsed;
                txtPassword.Visibility = Visibility.Visible;
                txtPassword.Focus();
            }
        }

        /// <summary>
        /// Checks the input, verifies the password against the stored hash, then checks the license
        /// and navigates. Exceptions are caught and shown in txtError with the exception message
        /// appended.
        /// </summary>
        private void ValidateAndLogin()
        {
            string lang = TranslationManager.Instance.CurrentLang ?? "ar";
            if (!_localTranslations.ContainsKey(lang)) lang = "en";
            var t = _localTranslations[lang];

            // Only the username is trimmed; the password is used exactly as typed.
            string username = txtUsername.Text.Trim();
            // Reads the password from whichever box is on screen, because the toggle may have left
            // the latest value in the plain TextBox.
            string password = txtPassword.Visibility == Visibility.Visible ? txtPassword.Password : txtPasswordVisible.Text;

            if (string.IsNullOrWhiteSpace(username))
            {
                txtError.Text = t["ErrEmptyUser"];
                txtError.Visibility = Visibility.Visible;
                txtUsername.Focus();
                return;
            }

            try
            {
                var user = _dbContext.Users.FirstOrDefault(u => u.Username == username);
                // A missing user and a wrong password show the same ErrInvalid message, so the
                // screen does not tell which check failed.
                if (user == null || !PasswordHelper.VerifyPassword(password, user.PasswordHash))
                {
                    txtError.Text = t["ErrInvalid"];
                    txtError.Visibility = Visibility.Visible;
                    // Selecting the whole password lets the user retype it at once.
                    txtPassword.SelectAll();
                    txtPassword.Focus();
                    return;
                }

                // The error is cleared only after the credentials pass and before the license
                // check runs.
                txtError.Visibility = Visibility.Collapsed;
                
                // فحص حالة الرخصة قبل دخول النظام
                var validation = ActivationManager.ValidateCurrentLicense();
                // The license is checked only after a successful login, and a failing status
                // navigates away without setting the session user. ClockTampered and
                // LicensingSecurity both open the clock-tampered screen with the ClockTampered
                // status, while the signature, machine and invalid cases return to the welcome
                // screen.
                switch (validation.Status)
                {
                    case LicenseStatus.ClockTampered:
                    case LicenseStatus.LicensingSecurity:
                        _mainWindow.NavigateToClockTampered(LicenseStatus.ClockTampered);
                        break;
                    case LicenseStatus.Expired:
                        _mainWindow.NavigateToExpiredLicense();
                        break;
                    case LicenseStatus.InvalidSignature:
                    case LicenseStatus.MachineMismatch:
                    case LicenseStatus.InvalidLicense:
                        _mainWindow.NavigateToWelcome();
                        break;
                    // Every status not listed above completes the login.
                    default:
                        // فحص التحذير الأمني لكلمة المرور الافتراضية عند الدخول
                        if (PasswordHelper.IsDefaultCredentials(password))
                        {
                            // The warning is shown before the session is set and does not stop the
                            // login.
                            TorriBex.Views.CustomMessageBox.Show("تنبيه: أنت تستخدم كلمة مرور افتراضية ضعيفة.\nيرجى تغييرها من الإعدادات فوراً.", "تحذير أمني", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                        // The session user, user id and admin flag are all set before
                        // NavigateToDashboard, so the next screen can read them.
                        AppSession.CurrentUser = user;
                        _currentUserService.UserId = user.Id;
                        _currentUserService.IsAdmin = user.IsAdmin;
                        _mainWindow.NavigateToDashboard();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup, hash check, license check or navigation all land
                // here; the localized prefix is followed by the exception message.
                txtError.Text = t["ErrDb"] + ": " + ex.Message;
                txtError.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Handles a language button whose Tag holds the language code; any other sender is
        /// ignored.
        /// </summary>
        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string lang)
            {
                // إغلاق الـ Popup باستخدام الـ ToggleButton الموحد
                btnLanguage.IsChecked = false;

                // Sets the direction at once, using the same rule that UpdateTexts applies.
                if (lang == "ar")
                {
                    FlowDirection = FlowDirection.RightToLeft;
                }
                else
                {
                    FlowDirection = FlowDirection.LeftToRight;
                }

                // لضمان سرعة الاستجابة وتزامن واجهة المستخدم مع اللغة المختارة
                UpdateTexts(lang);

                // UpdateTexts was given lang explicitly above, so the labels follow the clicked
                // button before SwitchTo runs.
                TranslationManager.Instance.SwitchTo(lang);
            }
        }

        private void btnBackToWelcome_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the welcome screen without changing the session.
            _mainWindow.NavigateToWelcome();
        }

        private void btnCreateAccount_Click(object sender, RoutedEventArgs e)
        {
            // Opens first-run setup; the constructor collapses this button when any user already
            // exists.
            _mainWindow.NavigateToFirstRunSetup();
        }
    }
}
