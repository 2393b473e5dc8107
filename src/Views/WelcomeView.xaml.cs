/*
 * Hosts a welcome screen that shows localized texts, plays looping decorative animations and
 * routes the user onward based on the current license state. Texts come from a per-language table
 * inside the class, keyed by the language code from TranslationManager; unknown codes fall back to
 * English, and an empty setting falls back to Arabic, which also switches the layout to
 * right-to-left. Loaded starts the animations and hooks canvas size changes, and each resize or
 * language change rebuilds the two scrolling tickers. Unloaded undoes all of this and detaches its
 * own handlers. Both buttons ask ActivationManager for the license status, then send MainWindow to
 * tamper, expiry, activation, login or first-run screens.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using TorriBex.Helpers;
using TorriBex.Data;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class WelcomeView : UserControl
    {
        /// <summary>
        /// Navigation target for every button outcome, supplied by the constructor and never
        /// replaced.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Holds the four endless storyboards built by StartEcgPulse so Unloaded can stop them;
        /// nothing else starts or removes storyboards here.
        /// </summary>
        private readonly System.Collections.Generic.List<Storyboard> _pulseStoryboards = new System.Collections.Generic.List<Storyboard>();

        /// <summary>
        /// Language code to text key to display string. Each of the six languages defines the same
        /// eleven keys, and the callers index with those keys directly, so a language added without
        /// one of them would throw KeyNotFoundException inside UpdateTexts or be caught and logged
        /// by the ticker methods.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> _localTranslations =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
            {
                ["ar"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["WelcomeTitle"] = "أهلاً بك في منظومة Elvavo Ceph",
                    ["WelcomeSubtitle"] = "المنصة الرقمية المتقدمة للتحليل الشعاعي السيفالومتري والنماذج 3D",
                    ["AboutTitle"] = "عن المنظومة والمطورين:",
                    ["AboutDesc"] = "تأسست المنظومة بااحترافية عالية لتوفير دقة استثنائية في تحليل قياسات تقويم الأسنان ومتابعة الحالات السريرية. تُقدم هذه المنصة برعاية شركة المثال (Example Dental Co.) بالتعاون مع نخبة المطورين لتقديم تجربة تشخيصية سريعة، آمنة، وتعمل بالكامل Offline.",
                    ["Feature1"] = "تحليل سيفالومتري دقيق",
                    ["Feature2"] = "أمان واستقرار 100% Offline",
                    ["StudentOffer"] = "عرض استثنائي للطلبة: خصم 50% على جميع اشتراكات التفعيل (من شهر لغاية سنة)",
                    ["BtnTrial"] = "نسخة تجريبية (3 حالات)",
                    ["BtnLicense"] = "تفعيل برخصة / دخول",
                    ["Copyright"] = "شركة المثال © جميع الحقوق محفوظة",
                    ["MarqueeMsg"] = "الزملاء الأعزاء في مجتمع طب الأسنان  |  تفخر شركة المثال بتقديم هذه المنصة الرقمية الاحترافية، والمصممة خصيصا للتحليل التشخيصي عالي الدقة والقياسات المترية في تقويم الأسنان وتحليل قياسات الرأس (Cephalometrics)  |  نتمنى لكم دوام التميز والنجاح في ممارساتكم السريرية اليومية  |  مع أطيب التحيات من المطورين:  د. سامي المثال  |  د. كريم العينة  |  م. عمر التجريبي  |  جميع الحقوق محفوظة © شركة المثال."
                },
                ["en"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["WelcomeTitle"] = "Welcome to Elvavo Ceph System",
                    ["WelcomeSubtitle"] = "Advanced Digital Platform for Cephalometric Analysis and 3D Models",
                    ["AboutTitle"] = "About System & Developers:",
                    ["AboutDesc"] = "Founded with high professionalism to provide exceptional accuracy in orthodontic measurements. Sponsored by Example Dental Co. in collaboration with top developers to offer a fast, secure diagnostic experience, fully Offline.",
                    ["Feature1"] = "Accurate Cephalometric Analysis",
                    ["Feature2"] = "100% Offline Security & Stability",
                    ["StudentOffer"] = "Special Student Offer: 50% discount on all activations (up to 1 year)",
                    ["BtnTrial"] = "Trial Version (3 Cases)",
                    ["BtnLicense"] = "Activate License / Login",
                    ["Copyright"] = "Example Dental Co. © All Rights Reserved",
                    ["MarqueeMsg"] = "Dear colleagues in the dental community | Example Dental Co. is proud to present this professional digital platform, specially designed for high-precision diagnostic analysis and metric measurements in orthodontics and cephalometrics | We wish you continued excellence and success in your daily clinical practices | Best regards from the developers: Dr. Sami Example | Dr. Karim Sample | Eng. Omar Demo | All rights reserved © Example Dental Co."
                },
                ["fr"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["WelcomeTitle"] = "Bienvenue dans le système Elvavo Ceph",
                    ["WelcomeSubtitle"] = "Plateforme numérique avancée pour l'analyse céphalométrique et les modèles 3D",
                    ["AboutTitle"] = "À propos du système et des développeurs :",
                    ["AboutDesc"] = "Fondé avec un grand professionnalisme pour fournir une précision exceptionnelle. Sponsorisé par Example Dental Co. en collaboration avec les meilleurs développeurs pour offrir une expérience de diagnostic rapide et sécurisée, entièrement hors ligne.",
                    ["Feature1"] = "Analyse céphalométrique précise",
                    ["Feature2"] = "Sécurité et stabilité 100% hors ligne",
                    ["StudentOffer"] = "Offre exceptionnelle pour étudiants : 50% de réduction (jusqu'à 1 an)",
                    ["BtnTrial"] = "Version d'essai (3 cas)",
                    ["BtnLicense"] = "Activer la licence / Connexion",
                    ["Copyright"] = "Example Dental Co. © Tous droits réservés",
                    ["MarqueeMsg"] = "Chers collègues de la communauté dentaire | Example Dental Co. est fière de présenter cette plateforme numérique professionnelle, spécialement conçue pour l'analyse diagnostique de haute précision et les mesures métriques en orthodontie et céphalométrie | Nous vous souhaitons une excellence et un succès continus dans vos pratiques cliniques quotidiennes | Cordialement des développeurs : Dr. Sami Example | Dr. Karim Sample | Ing. Omar Demo | Tous droits réservés © Example Dental Co."
                },
                ["es"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["WelcomeTitle"] = "Bienvenido al Sistema Elvavo Ceph",
                    ["WelcomeSubtitle"] = "Plataforma digital avanzada para análisis cefalométrico y modelos 3D",
                    ["AboutTitle"] = "Acerca del Sistema y Desarrolladores:",
                    ["AboutDesc"] = "Fundado con alta profesionalidad para proporcionar una precisión excepcional. Patrocinado por Example Dental Co. en colaboración con los mejores desarrolladores para ofrecer una experiencia de diagnóstico rápida, segura y totalmente offline.",
                    ["Feature1"] = "Análisis Cefalométrico Preciso",
                    ["Feature2"] = "Seguridad y estabilidad 100% Offline",
                    ["StudentOffer"] = "Oferta especial para estudiantes: 50% de descuento (hasta 1 año)",
                    ["BtnTrial"] = "Versión de prueba (3 casos)",
                    ["BtnLicense"] = "Activar Licencia / Entrar",
                    ["Copyright"] = "Example Dental Co. © Todos los derechos reservados",
                    ["MarqueeMsg"] = "Estimados colegas en la comunidad dental | Example Dental Co. se enorgullece de presentar esta plataforma digital profesional, especialmente diseñada para análisis de diagnóstico de alta precisión y mediciones métricas en ortodoncia y cefalometría | Le deseamos excelencia y éxito continuos en sus prácticas clínicas diarias | Atentamente de los desarrolladores: Dr. Sami Example | Dr. Karim Sample | Ing. Omar Demo | Todos los derechos reservados © Example Dental Co."
                },
                ["de"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["WelcomeTitle"] = "Willkommen beim Elvavo Ceph System",
                    ["WelcomeSubtitle"] = "Erweiterte digitale Plattform für kephalometrische Analysen und 3D-Modelle",
                    ["AboutTitle"] = "Über das System & Entwickler:",
                    ["AboutDesc"] = "Gegründet mit hoher Professionalität, um außergewöhnliche Genauigkeit zu bieten. Gesponsert von Example Dental Co. in Zusammenarbeit mit Top-Entwicklern für ein schnelles, sicheres Diagnoseerlebnis, vollständig offline.",
                    ["Feature1"] = "Genaue kephalometrische Analyse",
                    ["Feature2"] = "100% Offline-Sicherheit & Stabilität",
                    ["StudentOffer"] = "Spezielles Studentenangebot: 50% Rabatt auf alle Aktivierungen (bis zu 1 Jahr)",
                    ["BtnTrial"] = "Testversion (3 Fälle)",
                    ["BtnLicense"] = "Lizenz aktivieren / Anmelden",
                    ["Copyright"] = "Example Dental Co. © Alle Rechte vorbehalten",
                    ["MarqueeMsg"] = "Liebe Kolleginnen und Kollegen in der Dentalgemeinschaft | Example Dental Co. ist stolz darauf, diese professionelle digitale Plattform zu präsentieren, die speziell für hochpräzise diagnostische Analysen und metrische Messungen in der Kieferorthopädie und Kephalometrie entwickelt wurde | Wir wünschen Ihnen weiterhin viel Erfolg und Exzellenz in Ihrer täglichen klinischen Praxis | Mit freundlichen Grüßen von den Entwicklern: Dr. Sami Example | Dr. Karim Sample | Ing. Omar Demo | Alle Rechte vorbehalten © Example Dental Co."
                },
                ["tr"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["WelcomeTitle"] = "Elvavo Ceph Sistemine Hoş Geldiniz",
                    ["WelcomeSubtitle"] = "Sefalometrik Analiz ve 3B Modeller için Gelişmiş Dijital Platform",
                    ["AboutTitle"] = "Sistem ve Geliştiriciler Hakkında:",
                    ["AboutDesc"] = "Ortodontik ölçümlerde olağanüstü doğruluk sağlamak amacıyla yüksek profesyonellikle kurulmuştur. Example Dental Şirketi sponsorluğunda, hızlı, güvenli ve tamamen Çevrimdışı (Offline) bir teşhis deneyimi sunmak için önde gelen geliştiricilerle işbirliği içinde hazırlanmıştır.",
                    ["Feature1"] = "Kesin Sefalometrik Analiz",
                    ["Feature2"] = "%100 Çevrimdışı Güvenlik ve Kararlılık",
                    ["StudentOffer"] = "Öğrencilere Özel Teklif: Tüm aktivasyonlarda %50 indirim (1 yıla kadar)",
                    ["BtnTrial"] = "Deneme Sürümü (3 Vaka)",
                    ["BtnLicense"] = "Lisansı Etkinleştir / Giriş Yap",
                    ["Copyright"] = "Example Dental Co. © Tüm Hakları Saklıdır",
                    ["MarqueeMsg"] = "Diş Hekimliği Camiasındaki Değerli Meslektaşlarımız | Example Dental Şirketi, ortodonti ve sefalometride yüksek hassasiyetli teşhis analizi ve metrik ölçümler için özel olarak tasarlanmış bu profesyonel dijital platformu sunmaktan gurur duyar | Günlük klinik uygulamalarınızda sürekli mükemmellik ve başarılar dileriz | Geliştiricilerden en içten saygılarla: Dr. Sami Example | Dr. Karim Sample | Müh. Omar Demo | Tüm hakları saklıdır © Example Dental Şirketi."
                }
            };

        /// <summary>
        /// Builds the view with texts already filled in, so it does not appear blank before it is
        /// loaded; the animation work waits for Loaded because it needs measured canvas widths.
        /// </summary>
        public WelcomeView(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;

            // Load logo
            LoadLogo();

            // Listen to TranslationManager language changed events
            string currentLang = TranslationManager.Instance.CurrentLang ?? "ar";
            // Reapplies the language the manager already holds, or Arabic when it holds none,
            // before this view starts listening for changes.
            TranslationManager.Instance.SwitchTo(currentLang);
            // The manager is a singleton that lives longer than this view, so this subscription
            // keeps the view reachable until Unloaded removes it.
            TranslationManager.Instance.LanguageChanged += OnLanguageChanged;
            
            // Passing null makes UpdateTexts read the manager's current language rather than
            // forcing one.
            UpdateTexts(null);

            // Both handlers are attached once here, and Unloaded removes both, so each instance
            // runs its Loaded setup at most once.
            this.Loaded += WelcomeView_Loaded;
            this.Unloaded += WelcomeView_Unloaded;
        }

        /// <summary>
        /// Takes no arguments and always rereads the language from the manager through UpdateTexts.
        /// </summary>
        private void OnLanguageChanged()
        {
            UpdateTexts(null);
        }

        private void WelcomeView_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the four endless decorative storyboards; they are stored in _pulseStoryboards
            // so Unloaded can stop them.
            StartEcgPulse();
            // Size handlers are attached here rather than in the constructor because the canvases
            // have no width before layout; a width change reruns the ticker setup with the new
            // width.
            marqueeCanvas.SizeChanged += OnMarqueeSizeChanged;
            bannerCanvas.SizeChanged += OnBannerSizeChanged;
            
            // Trigger initial layout/scrolling
            UpdateMarqueeAnimation();
            // On this first pass each ticker method returns early if its canvas still reports zero
            // width, and the SizeChanged handlers attached above then run it once layout assigns a
            // width.
            UpdateBannerAnimation();
        }

        /// <summary>
        /// This removes the handler that links the view to the TranslationManager singleton and
        /// stops the forever-repeating animations. It also removes Loaded, so loading this same
        /// instance again does not restart the animations or the size handlers.
        /// </summary>
        private void WelcomeView_Unloaded(object sender, RoutedEventArgs e)
        {
            TranslationManager.Instance.LanguageChanged -= OnLanguageChanged;
            marqueeCanvas.SizeChanged -= OnMarqueeSizeChanged;
            bannerCanvas.SizeChanged -= OnBannerSizeChanged;
            // Stops only the storyboards from StartEcgPulse; the ticker and glow animations were
            // started with BeginAnimation, so they are cleared on the next lines by passing null.
            foreach (var sb in _pulseStoryboards) sb.Stop();
            marqueeText1.BeginAnimation(Canvas.LeftProperty, null);
            marqueeText2.BeginAnimation(Canvas.LeftProperty, null);
            txtStudentOfferBanner1.BeginAnimation(Canvas.LeftProperty, null);
            txtStudentOfferBanner2.BeginAnimation(Canvas.LeftProperty, null);
            StudentOfferGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null);
            this.Loaded -= WelcomeView_Loaded;
            this.Unloaded -= WelcomeView_Unloaded;
        }

        /// <summary>
        /// Called on every width or height change of the marquee canvas; each call replaces the
        /// running ticker animations instead of stacking new ones.
        /// </summary>
        private void OnMarqueeSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMarqueeAnimation();
        }

        private void OnBannerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateBannerAnimation();
        }

        /// <summary>
        /// Applies static labels from forceLang when given, otherwise from the manager's language.
        /// The two tickers always read the manager's language, so during Lang_Click they follow the
        /// manager rather than forceLang.
        /// </summary>
        private void UpdateTexts(string? forceLang = null)
        {
            // For example, a null argument with a null manager language gives "ar", and an
            // unlisted code such as "it" becomes "en" on the next check.
            string lang = forceLang ?? TranslationManager.Instance.CurrentLang ?? "ar";
            
            if (!_localTranslations.ContainsKey(lang))
            {
                lang = "en";
            }
            
            // Safe to index here because the check above guarantees the key exists.
            var dict = _localTranslations[lang];

            // Each label is null-checked; a missing element is skipped and the remaining labels
            // are still set.
            if (txtWelcomeTitle != null) txtWelcomeTitle.Text = dict["WelcomeTitle"];
            if (txtWelcomeSubtitle != null) txtWelcomeSubtitle.Text = dict["WelcomeSubtitle"];
            if (txtAboutTitle != null) txtAboutTitle.Text = dict["AboutTitle"];
            if (txtAboutDesc != null) txtAboutDesc.Text = dict["AboutDesc"];
            if (txtFeature1 != null) txtFeature1.Text = dict["Feature1"];
            if (txtFeature2 != null) txtFeature2.Text = dict["Feature2"];
            if (txtBtnTrial != null) txtBtnTrial.Text = dict["BtnTrial"];
            if (txtBtnLicense != null) txtBtnLicense.Text = dict["BtnLicense"];
            if (txtCopyright != null) txtCopyright.Text = dict["Copyright"];

            // Set dynamic FlowDirection on whole UserControl
            this.FlowDirection = (lang == "ar") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

            // Re-adjust marquee positions and text brushes if loaded
            if (this.IsLoaded)
            {
                // Tickers are rebuilt only after Loaded, because before that the canvas widths are
                // zero and both methods would return early anyway.
                UpdateMarqueeAnimation();
                UpdateBannerAnimation();
            }
        }

        /// <summary>
        /// Handles the language menu buttons, each carrying its language code in Tag; a sender that
        /// is not a Button or has a non-string Tag is ignored.
        /// </summary>
        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            // Labels are updated from the Tag before the manager switches, so the static texts
            // change even if the manager does not yet report the new code.
            if (sender is Button btn && btn.Tag is string langCode)
            {
                // Close the menu immediately
                btnLanguage.IsChecked = false;

                // Update labels immediately for visual feedback
                UpdateTexts(langCode);

                // Sync globally via TranslationManager
                TranslationManager.Instance.SwitchTo(langCode);
            }
        }

        /// <summary>
        /// Tries the logo bundled as an application resource first, then a copy on disk next to the
        /// executable; if both fail, imgLogo keeps whatever source it had and no error is shown.
        /// </summary>
        private void LoadLogo()
        {
            try
            {
                // A pack URI resolves against resources compiled into the application assembly,
                // not files on disk.
                var uri = new Uri("pack://application:,,,/Assets/logos/ElvavoCeph_Logo.jpg", UriKind.Absolute);
                var bitmap = new BitmapImage(uri);
                imgLogo.Source = bitmap;
            }
            catch
            {
                // Runs only when building the image from the resource throws; the file-based path
                // below is used only when that file exists.
                string logoPath = SecurityHelper.SecurePathCombine(AppContext.BaseDirectory, "Assets", "logos", "ElvavoCeph_Logo.jpg");
                if (System.IO.File.Exists(logoPath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(logoPath, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so WPF does not keep the file
                    // open afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    imgLogo.Source = bitmap;
                }
            }
        }

        /// <summary>
        /// Builds four independent endless storyboards: the wave scroll, the cursor dot, the
        /// opacity flash and the title shimmer. Calling this twice would start a second set and add
        /// four more entries to _pulseStoryboards.
        /// </summary>
        private void StartEcgPulse()
        {
            // 1. ECG Wave scrolling (horizontal)
            // 680px translation per 4 seconds, repeated forever.
            ecgLine.Opacity = 0.25;
            // Moves ecgTransform.X from 0 to -680 and then jumps back to 0; the jump only looks
            // continuous if the drawn wave repeats every 680 pixels.
            var storyboard = new Storyboard();
            storyboard.RepeatBehavior = RepeatBehavior.Forever;
            var xAnim = new DoubleAnimation
            {
                From = 0,
                To = -680,
                Duration = new Duration(TimeSpan.FromSeconds(4))
            };
            Storyboard.SetTarget(xAnim, ecgTransform);
            Storyboard.SetTargetProperty(xAnim, new PropertyPath("X"));
            storyboard.Children.Add(xAnim);
            // Begin with no containing element works because each animation names its target
            // object directly through SetTarget.
            storyboard.Begin();

            // 2. Continuous traveling bright cursor dot (travels from left=-2 to left=342 every 2 seconds)
            var cursorStoryboard = new Storyboard();
            cursorStoryboard.RepeatBehavior = RepeatBehavior.Forever;
            var cursorAnim = new DoubleAnimation
            {
                From = -2,
                To = 342,
                Duration = new Duration(TimeSpan.FromSeconds(2))
            };
            Storyboard.SetTarget(cursorAnim, ecgCursor);
            Storyboard.SetTargetProperty(cursorAnim, new PropertyPath("(Canvas.Left)"));
            cursorStoryboard.Children.Add(cursorAnim);
            cursorStoryboard.Begin();

            // 3. Line EKG Pulse (Brief bright flash, every 2 seconds)
            var pulseStoryboard = new Storyboard();
            pulseStoryboard.RepeatBehavior = RepeatBehavior.Forever;
            // Setting the storyboard duration explicitly fixes the cycle at 2 seconds, so the
            // percentage key times below are fractions of that time.
            pulseStoryboard.Duration = new Duration(TimeSpan.FromSeconds(2));

            var pulseAnim = new DoubleAnimationUsingKeyFrames();
            // Discrete frames jump instead of fading: at 0 s opacity 0.25, at 0.2 s (10% of 2 s)
            // 1.0, and at 1.2 s (60%) back to 0.25, held until the cycle restarts.
            pulseAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.25, KeyTime.FromPercent(0)));
            pulseAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.0, KeyTime.FromPercent(0.1)));
            pulseAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.25, KeyTime.FromPercent(0.6)));

            Storyboard.SetTarget(pulseAnim, ecgLine);
            Storyboard.SetTargetProperty(pulseAnim, new PropertyPath("Opacity"));

            pulseStoryboard.Children.Add(pulseAnim);
            pulseStoryboard.Begin();

            // 4. Title shimmer effect animation
            var shimmerStoryboard = new Storyboard();
            shimmerStoryboard.RepeatBehavior = RepeatBehavior.Forever;

            var shimmerAnim = new DoubleAnimation
            {
                From = -0.2,
                To = 1.2,
                Duration = new Duration(TimeSpan.FromSeconds(3))
            };

            Storyboard.SetTarget(shimmerAnim, shimmerStop);
            Storyboard.SetTargetProperty(shimmerAnim, new PropertyPath("Offset"));
            shimmerStoryboard.Children.Add(shimmerAnim);
            shimmerStoryboard.Begin();
            // Kept only so Unloaded can stop them; nothing else reads this list.
            _pulseStoryboards.AddRange(new[] { storyboard, cursorStoryboard, pulseStoryboard, shimmerStoryboard });
        }

        /// <summary>
        /// Fills both ticker TextBlocks with enough copies of the localized message to cover the
        /// canvas, then slides them side by side at 60 pixels per second so that when one copy
        /// leaves, the other is exactly where the first began. Any exception is logged and the
        /// ticker is left as it was.
        /// </summary>
        private void UpdateMarqueeAnimation()
        {
            try
            {
                // Ensure Actual width is resolved
                if (marqueeCanvas.ActualWidth == 0) return;

                // Reads the manager's language, not a forced one, using the same fallbacks as
                // UpdateTexts.
                string lang = TranslationManager.Instance.CurrentLang ?? "ar";
                if (!_localTranslations.ContainsKey(lang)) lang = "en";

                // Pull the dynamic locale scrolling message from our dictionaries
                string singleMsg = _localTranslations[lang]["MarqueeMsg"];
                // 4 spaces around a bullet symbol separator
                string separator = "    🔹    ";
                // The separator is appended to every copy, including the last, so the seam between
                // the two ticker blocks looks like the joins inside them.
                string scrollMsg = singleMsg + separator;
                
                var flow = (lang == "ar") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                marqueeText1.FlowDirection = flow;
                marqueeText2.FlowDirection = flow;

                // Build a probe TextBlock to measure width of a single message
                var probe = new TextBlock
                {
                    Text = scrollMsg,
                    FontSize = marqueeText1.FontSize,
                    FontWeight = marqueeText1.FontWeight,
                    FontFamily = marqueeText1.FontFamily,
                    FlowDirection = flow
                };
                // Measuring with infinite space gives the text's natural single-line width, with
                // the same font settings as the real ticker.
                probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double templateWidth = probe.DesiredSize.Width;

                // Fallback if unmeasured
                if (templateWidth <= 0)
                {
                    // Keeps the division below from producing infinity when the probe measures to
                    // zero.
                    templateWidth = 2000;
                }

                // To ensure seamless scrolling (no gaps in either direction)
                double containerWidth = marqueeCanvas.ActualWidth;
                if (containerWidth <= 0) containerWidth = 1280;

                // Number of copies needed to cover the container width + 1 spare copy
                int numRepeats = (int)Math.Ceiling(containerWidth / templateWidth) + 1;
                // Example: a 1280 px canvas and a 500 px message give Ceiling(2.56) + 1 = 4
                // copies, about 2000 px of text, so one block always covers the canvas while the
                // other is off-screen.
                string repeatedMsg = "";
                for (int i = 0; i < numRepeats; i++)
                {
                    repeatedMsg += scrollMsg;
                }

                // Both blocks get the same text, so when the animations restart the swap is
                // invisible.
                marqueeText1.Text = repeatedMsg;
                marqueeText2.Text = repeatedMsg;

                // The real block is measured instead of multiplying templateWidth, so the travel
                // distance matches the rendered text.
                marqueeText1.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double totalWidth = marqueeText1.DesiredSize.Width;
                // With nothing to scroll, the old animations keep running and the new text is
                // shown under them.
                if (totalWidth <= 0) return;

                // Clearing first replaces any running ticker animation, so repeated resizes do not
                // stack animations.
                marqueeText1.BeginAnimation(Canvas.LeftProperty, null);
                marqueeText2.BeginAnimation(Canvas.LeftProperty, null);

                // Constant velocity for seamless movement: 60px per second
                var duration = new Duration(TimeSpan.FromSeconds(totalWidth / 60.0));
                
                // Both animations share one duration, so the blocks keep a constant gap of exactly
                // totalWidth. With 2000 px the cycle lasts 2000 / 60 ≈ 33.3 s.
                var anim1 = new DoubleAnimation { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
                var anim2 = new DoubleAnimation { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };

                // For Arabic, copy 1 starts over the canvas (0 to W) and copy 2 follows just to its
                // left (-W to 0), and both move right by W. For other languages, copy 2 starts at
                // +W to the right of copy 1, and both move left by W.
                if (lang == "ar")
                {
                    // Scrolls Left to Right seamlessly
                    anim1.From = 0; anim1.To = totalWidth;
                    // When block 1 reaches +totalWidth, block 2 reaches 0, which is where block 1
                    // restarts, so the restart cannot be seen.
                    anim2.From = -totalWidth; anim2.To = 0;
                }
                else
                {
                    // Scrolls Right to Left seamlessly
                    anim1.From = 0; anim1.To = -totalWidth;
                    // Mirror of the Arabic case: block 1 ends at -totalWidth just as block 2
                    // arrives at 0.
                    anim2.From = totalWidth; anim2.To = 0;
                }

                // Canvas.Left is animated directly, so any Left value set in markup is overridden
                // while the animation runs.
                marqueeText1.BeginAnimation(Canvas.LeftProperty, anim1);
                marqueeText2.BeginAnimation(Canvas.LeftProperty, anim2);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(ex, "Handled exception");
            }
        }

        /// <summary>
        /// Same two-block seamless scroll as the marquee, using the localized offer text at 50
        /// pixels per second, plus an endless glow pulse on the banner's shadow that restarts on
        /// every call.
        /// </summary>
        private void UpdateBannerAnimation()
        {
            try
            {
                // Returns before any text or animation change; the SizeChanged handler retries
                // once the banner has width.
                if (bannerCanvas.ActualWidth == 0) return;

                string lang = TranslationManager.Instance.CurrentLang ?? "ar";
                if (!_localTranslations.ContainsKey(lang)) lang = "en";
                
                string singleMsg = _localTranslations[lang]["StudentOffer"];
                string separator = "    ⭐    ";
                string scrollMsg = singleMsg + separator;
                
                var flow = (lang == "ar") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                txtStudentOfferBanner1.FlowDirection = flow;
                txtStudentOfferBanner2.FlowDirection = flow;

                // Build a probe TextBlock to measure width of a single banner message
                var probe = new TextBlock
                {
                    Text = scrollMsg,
                    FontSize = txtStudentOfferBanner1.FontSize,
                    FontWeight = txtStudentOfferBanner1.FontWeight,
                    FontFamily = txtStudentOfferBanner1.FontFamily,
                    FlowDirection = flow
                };
                probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double templateWidth = probe.DesiredSize.Width;

                if (templateWidth <= 0)
                {
                    // Only guards against a zero divisor below; the real width is measured again
                    // after the text is built.
                    templateWidth = 1000;
                }

                double containerWidth = bannerCanvas.ActualWidth;
                if (containerWidth <= 0) containerWidth = 400;

                // Example: a 400 px banner and a 300 px message give Ceiling(1.33) + 1 = 3 copies,
                // about 900 px, so one cycle lasts 900 / 50 = 18 s.
                int numRepeats = (int)Math.Ceiling(containerWidth / templateWidth) + 1;
                string repeatedMsg = "";
                for (int i = 0; i < numRepeats; i++)
                {
                    repeatedMsg += scrollMsg;
                }

                txtStudentOfferBanner1.Text = repeatedMsg;
                txtStudentOfferBanner2.Text = repeatedMsg;

                txtStudentOfferBanner1.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double totalWidth = txtStudentOfferBanner1.DesiredSize.Width;
                if (totalWidth <= 0) return;

                txtStudentOfferBanner1.BeginAnimation(Canvas.LeftProperty, null);
                txtStudentOfferBanner2.BeginAnimation(Canvas.LeftProperty, null);

                // Constant velocity for seamless scrolling: 50 pixels per second
                var duration = new Duration(TimeSpan.FromSeconds(totalWidth / 50.0));

                // Matching durations keep the two blocks exactly totalWidth apart for the whole
                // cycle.
                var anim1 = new DoubleAnimation { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
                var anim2 = new DoubleAnimation { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };

                if (lang == "ar")
                {
                    anim1.From = 0; anim1.To = totalWidth;
                    anim2.From = -totalWidth; anim2.To = 0;
                }
                else
                {
                    anim1.From = 0; anim1.To = -totalWidth;
                    anim2.From = totalWidth; anim2.To = 0;
                }

                txtStudentOfferBanner1.BeginAnimation(Canvas.LeftProperty, anim1);
                txtStudentOfferBanner2.BeginAnimation(Canvas.LeftProperty, anim2);

                // Breathing glowing pulse shadow animation for student offer banner border
                var glowAnim = new DoubleAnimation
                {
                    From = 0.30,
                    To = 1.0,
                    Duration = new Duration(TimeSpan.FromSeconds(1.5)),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                // Replaces any glow animation already running on StudentOfferGlow; with
                // AutoReverse one full bright-and-dim cycle takes 3 seconds.
                StudentOfferGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, glowAnim);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(ex, "Handled exception");
            }
        }

        /// <summary>
        /// Decides where the trial button leads: tamper and expiry screens first, then straight to
        /// login or first-run setup for a valid non-trial license, otherwise the trial path with
        /// its case limit.
        /// </summary>
        private void btnTrial_Click(object sender, RoutedEventArgs e)
        {
            var result = ActivationManager.ValidateCurrentLicense();
            // Both statuses lead to the same screen, and ClockTampered is passed in either case,
            // so the tamper screen cannot tell them apart.
            if (result.Status == LicenseStatus.ClockTampered || result.Status == LicenseStatus.LicensingSecurity)
            {
                _mainWindow.NavigateToClockTampered(LicenseStatus.ClockTampered);
                return;
            }
            if (result.Status == LicenseStatus.Expired)
            {
                _mainWindow.NavigateToExpiredLicense();
                return;
            }

            // A valid non-trial license skips the case limit and never rewrites the stored license
            // type to Trial.
            if (result.IsValid && result.LicenseType != "Trial")
            {
                using (var db = new AppDbContext())
                {
                    // Creates the database schema if it does not exist, so the user query cannot
                    // fail on a fresh install; existing data is kept.
                    db.Database.EnsureCreated();
                    if (db.Users.Any())
                        _mainWindow.NavigateToLogin();
                    else
                        _mainWindow.NavigateToFirstRunSetup();
                }
                return;
            }

            // Only reads the stored case count; nothing here increments it.
            var currentData = ActivationManager.GetActivationData();
            // The limit applies only when the stored count is strictly above 3; with exactly 3 the
            // trial path below still continues.
            if (currentData.TrialCasesCount > 3)
            {
                CustomMessageBox.Show(
                    "لقد استنفذت الحد الأقصى للنسخة التجريبية (3 حالات فقط).\nيرجى التواصل مع شركة المثال وتفعيل الرخصة للاستمرار في الاستخدام.",
                    "انتهاء النسخة التجريبية",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                _mainWindow.NavigateToActivation();
                return;
            }

            // Marks the stored activation data as Trial before leaving, so the license type is
            // saved even if the user closes the next screen.
            currentData.LicenseType = "Trial";
            ActivationManager.SaveActivationData(currentData);

            // With at least one user account the app goes to login, otherwise to first-run setup,
            // exactly as for a licensed user.
            using (var db = new AppDbContext())
            {
                db.Database.EnsureCreated();
                if (db.Users.Any())
                    _mainWindow.NavigateToLogin();
                else
                    _mainWindow.NavigateToFirstRunSetup();
            }
        }

        /// <summary>
        /// Uses the same status checks as the trial button, but anything other than tampering,
        /// expiry or a valid non-trial license goes to the activation screen, including a valid
        /// Trial license.
        /// </summary>
        private void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            // If the license is already valid and activated, allow direct login
            var result = ActivationManager.ValidateCurrentLicense();
            // As in btnTrial_Click, both statuses send ClockTampered to the tamper screen.
            if (result.Status == LicenseStatus.ClockTampered || result.Status == LicenseStatus.LicensingSecurity)
            {
                _mainWindow.NavigateToClockTampered(LicenseStatus.ClockTampered);
            }
            else if (result.Status == LicenseStatus.Expired)
            {
                _mainWindow.NavigateToExpiredLicense();
            }
            else if (result.Status == LicenseStatus.Valid && result.LicenseType != "Trial")
            {
                // Same database check and routing as the licensed path in btnTrial_Click.
                using (var db = new AppDbContext())
                {
                    db.Database.EnsureCreated();
                    if (db.Users.Any())
                        _mainWindow.NavigateToLogin();
                    else
                        _mainWindow.NavigateToFirstRunSetup();
                }
            }
            else
            {
                // Navigate to key activation code page
                _mainWindow.NavigateToActivation();
            }
        }
    }
}
