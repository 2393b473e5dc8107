/*
 * A WPF control that shows this machine's identifier, lets the user ask for an activation code by
 * WhatsApp or by email for a chosen plan, and accepts the code they receive. All visible text
 * comes from a per-control table keyed by language code. UpdateTexts applies that table when the
 * control is built, when the shared TranslationManager raises LanguageChanged, and when a language
 * button is clicked. The handlers all resolve the language the same way: they use "ar" when no
 * current language is set and fall back to "en" when the code has no table entry. After a
 * successful activation the license is validated again, and the main window is sent to the
 * clock-tamper, login or first-run setup screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorriBex.Data;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class ActivationView : UserControl
    {
        /// <summary>
        /// Navigation target for the back button and for routing after activation. It is assigned
        /// once in the constructor and never replaced.
        /// </summary>
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Outer key is a language code and inner key is a text id. Every lookup uses the indexer,
        /// so a language block lacking a key the methods read would throw KeyNotFoundException;
        /// every block here defines the same ids. In the request templates {0} is the machine id
        /// and {1} is the plan label. In MsgWhatsAppFail {0} is the whole unsent message, and in
        /// MsgEmailFailDesc {0} is only the machine id.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _localTranslations = new()
        {
            ["ar"] = new()
            {
                { "Back", "العودة للواجهة الرئيسية" },
                { "Title", "تفعيل المنظومة" },
                { "Subtitle", "تم اكتشاف جهاز جديد أو تثبيت لأول مرة. يرجى إرسال رقم الجهاز (Machine ID) للحصول على كود التفعيل." },
                { "MachineId", "رقم الجهاز (Machine ID)" },
                { "Subscription", "اختر خطة الاشتراك لطلب التفعيل:" },
                { "Sub3Years", "خطة 3 سنوات (عرض حصري)" },
                { "SubAnnual", "خطة سنوية (Annual - 12 Months)" },
                { "SubSemi", "خطة نصف سنوية (Semi-Annual - 6 Months)" },
                { "SubMonthly", "خطة شهرية (Monthly - 30 Days)" },
                { "BtnWhatsApp", "طلب عبر الواتساب" },
                { "BtnEmail", "طلب عبر الإيميل" },
                { "KeyLabel", "كود التفعيل" },
                { "BtnActivate", "تفعيل" },

                { "MsgCopiedTitle", "تم النسخ" },
                { "MsgCopiedDesc", "تم نسخ رقم الجهاز بنجاح. أرسله للمطور للحصول على كود التفعيل." },
                { "MsgEnterCode", "الرجاء إدخال كود التفعيل" },
                { "MsgSuccessTitle", "تفعيل ناجح" },
                { "MsgSuccessDesc", "تم تفعيل المنظومة بنجاح!" },
                { "MsgInvalidCode", "كود التفعيل غير صحيح" },
                { "MsgWhatsAppFail", "تعذر فتح الواتساب تلقائياً. يرجى إرسال الرسالة يدوياً إلى الرقم +000 00 000 0000:\n\n{0}" },
                { "MsgEmailFailTitle", "طلب التفعيل" },
                { "MsgEmailFailDesc", "يرجى إرسال بريد إلكتروني إلى activation@support.example مرفقاً برقم الجهاز: {0}" },

                { "WhatsAppMsg", "السلام عليكم، أرغب في تفعيل منظومة Elvavo Ceph.\nرقم الجهاز (Machine ID): {0}\nالباقة المطلوبة: {1}" },
                { "EmailSubject", "طلب تفعيل منظومة Elvavo Ceph - {0}" },
                { "EmailBody", "السلام عليكم ورحمة الله،\n\nأرغب في الاشتراك وتفعيل منظومة Elvavo Ceph.\n\nرقم الجهاز (Machine ID): {0}\nالباقة المطلوبة: {1}\n\nشكراً لكم." }
            },
            ["en"] = new()
            {
                { "Back", "Back to Home" },
                { "Title", "System Activation" },
                { "Subtitle", "New device or first installation detected. Please send your Machine ID to get the activation code." },
                { "MachineId", "Machine ID" },
                { "Subscription", "Select Subscription Plan to request activation:" },
                { "Sub3Years", "3 Years Plan (Exclusive Offer)" },
                { "SubAnnual", "Annual Plan (12 Months)" },
                { "SubSemi", "Semi-Annual Plan (6 Months)" },
                { "SubMonthly", "Monthly Plan (30 Days)" },
                { "BtnWhatsApp", "Request via WhatsApp" },
                { "BtnEmail", "Request via Email" },
                { "KeyLabel", "Activation Code" },
                { "BtnActivate", "Activate" },

                { "MsgCopiedTitle", "Copied" },
                { "MsgCopiedDesc", "Machine ID copied successfully. Send it to the developer to get the activation code." },
                { "MsgEnterCode", "Please enter the activation code" },
                { "MsgSuccessTitle", "Activation Successful" },
                { "MsgSuccessDesc", "System activated successfully!" },
                { "MsgInvalidCode", "Invalid activation code" },
                { "MsgWhatsAppFail", "Could not open WhatsApp automatically. Please send the message manually to +000 00 000 0000:\n\n{0}" },
                { "MsgEmailFailTitle", "Activation Request" },
                { "MsgEmailFailDesc", "Please send an email to activation@support.example with your Machine ID: {0}" },

                { "WhatsAppMsg", "Hello, I would like to activate the Elvavo Ceph system.\nMachine ID: {0}\nRequested Plan: {1}" },
                { "EmailSubject", "Activation Request for Elvavo Ceph - {0}" },
                { "EmailBody", "Hello,\n\nI would like to subscribe and activate the Elvavo Ceph system.\n\nMachine ID: {0}\nRequested Plan: {1}\n\nThank you." }
            },
            ["fr"] = new()
            {
                { "Back", "Retour à l'accueil" },
                { "Title", "Activation du système" },
                { "Subtitle", "Nouvel appareil ou première installation détectée. Veuillez envoyer votre ID Machine pour obtenir le code d'activation." },
                { "MachineId", "ID Machine" },
                { "Subscription", "Sélectionnez le plan d'abonnement :" },
                { "Sub3Years", "Plan de 3 ans (Offre exclusive)" },
                { "SubAnnual", "Plan annuel (12 mois)" },
                { "SubSemi", "Plan semestriel (6 mois)" },
                { "SubMonthly", "Plan mensuel (30 jours)" },
                { "BtnWhatsApp", "Demande via WhatsApp" },
                { "BtnEmail", "Demande via Email" },
                { "KeyLabel", "Code d'activation" },
                { "BtnActivate", "Activer" },

                { "MsgCopiedTitle", "Copié" },
                { "MsgCopiedDesc", "L'ID de la machine a été copié avec succès. Envoyez-le au développeur pour obtenir le code d'activation." },
                { "MsgEnterCode", "Veuillez saisir le code d'activation" },
                { "MsgSuccessTitle", "Activation réussie" },
                { "MsgSuccessDesc", "Système activé avec succès !" },
                { "MsgInvalidCode", "Code d'activation invalide" },
                { "MsgWhatsAppFail", "Impossible d'ouvrir WhatsApp automatiquement. Veuillez envoyer le message manuellement au +000 00 000 0000 :\n\n{0}" },
                { "MsgEmailFailTitle", "Demande d'activation" },
                { "MsgEmailFailDesc", "Veuillez envoyer un e-mail à activation@support.example avec votre ID de machine : {0}" },

                { "WhatsAppMsg", "Bonjour, je souhaite activer le système Elvavo Ceph.\nID de la machine : {0}\nPlan demandé : {1}" },
                { "EmailSubject", "Demande d'activation pour Elvavo Ceph - {0}" },
                { "EmailBody", "Bonjour,\n\nJe souhaite m'abonner et activer le système Elvavo Ceph.\n\nID de la machine : {0}\nPlan demandé : {1}\n\nMerci." }
            },
            ["es"] = new()
            {
                { "Back", "Volver al inicio" },
                { "Title", "Activación del sistema" },
                { "Subtitle", "Nuevo dispositivo o primera instalación detectada. Envíe su Machine ID para obtener el código de activación." },
                { "MachineId", "Machine ID" },
                { "Subscription", "Seleccione el plan de suscripción:" },
                { "Sub3Years", "Plan de 3 años (Oferta exclusiva)" },
                { "SubAnnual", "Plan Anual (12 Meses)" },
                { "SubSemi", "Plan Semestral (6 Meses)" },
                { "SubMonthly", "Plan Mensual (30 Días)" },
                { "BtnWhatsApp", "Solicitar por WhatsApp" },
                { "BtnEmail", "Solicitar por Email" },
                { "KeyLabel", "Código de activación" },
                { "BtnActivate", "Activar" },

                { "MsgCopiedTitle", "Copiado" },
                { "MsgCopiedDesc", "ID de máquina copiado exitosamente. Envíelo al desarrollador para obtener el código de activación." },
                { "MsgEnterCode", "Por favor, introduzca el código de activación" },
                { "MsgSuccessTitle", "Activación exitosa" },
                { "MsgSuccessDesc", "¡Sistema activado con éxito!" },
                { "MsgInvalidCode", "Código de activación inválido" },
                { "MsgWhatsAppFail", "No se pudo abrir WhatsApp automáticamente. Envíe el mensaje manualmente al +000 00 000 0000:\n\n{0}" },
                { "MsgEmailFailTitle", "Solicitud de activación" },
                { "MsgEmailFailDesc", "Envíe un correo electrónico a activation@support.example con su ID de máquina: {0}" },

                { "WhatsAppMsg", "Hola, me gustaría activar el sistema Elvavo Ceph.\nID de la máquina: {0}\nPlan solicitado: {1}" },
                { "EmailSubject", "Solicitud de activación para Elvavo Ceph - {0}" },
                { "EmailBody", "Hola,\n\nMe gustaría suscribirme y activar el sistema Elvavo Ceph.\n\nID de la máquina: {0}\nPlan solicitado: {1}\n\nGracias." }
            },
            ["de"] = new()
            {
                { "Back", "Zurück zur Startseite" },
                { "Title", "Systemaktivierung" },
                { "Subtitle", "Neues Gerät oder Erstinstallation erkannt. Bitte senden Sie Ihre Machine ID, um den Aktivierungscode zu erhalten." },
                { "MachineId", "Machine ID" },
                { "Subscription", "Wählen Sie den Abonnementplan, um eine Aktivierung anzufordern:" },
                { "Sub3Years", "3-Jahres-Plan (Exklusives Angebot)" },
                { "SubAnnual", "Jahresplan (12 Monate)" },
                { "SubSemi", "Halbjahresplan (6 Monate)" },
                { "SubMonthly", "Monatsplan (30 Tage)" },
                { "BtnWhatsApp", "Über WhatsApp anfordern" },
                { "BtnEmail", "Über E-Mail anfordern" },
                { "KeyLabel", "Aktivierungscode" },
                { "BtnActivate", "Aktivieren" },

                { "MsgCopiedTitle", "Kopiert" },
                { "MsgCopiedDesc", "Maschinen-ID erfolgreich kopiert. Senden Sie sie an den Entwickler, um den Aktivierungscode zu erhalten." },
                { "MsgEnterCode", "Bitte geben Sie den Aktivierungscode ein" },
                { "MsgSuccessTitle", "Aktivierung erfolgreich" },
                { "MsgSuccessDesc", "System erfolgreich aktiviert!" },
                { "MsgInvalidCode", "Ungültiger Aktivierungscode" },
                { "MsgWhatsAppFail", "WhatsApp konnte nicht automatisch geöffnet werden. Bitte senden Sie die Nachricht manuell an +000 00 000 0000:\n\n{0}" },
                { "MsgEmailFailTitle", "Aktivierungsanfrage" },
                { "MsgEmailFailDesc", "Bitte senden Sie eine E-Mail an activation@support.example mit Ihrer Maschinen-ID: {0}" },

                { "WhatsAppMsg", "Hallo, ich möchte das Elvavo Ceph System aktivieren.\nMaschinen-ID: {0}\nAngefragter Plan: {1}" },
                { "EmailSubject", "Aktivierungsanfrage für Elvavo Ceph - {0}" },
                { "EmailBody", "Hallo,\n\nich möchte das Elvavo Ceph System abonnieren und aktivieren.\n\nMaschinen-ID: {0}\nAngefragter Plan: {1}\n\nDanke." }
            },
            ["tr"] = new()
            {
                { "Back", "Ana Ekrana Dön" },
                { "Title", "Sistem Aktivasyonu" },
                { "Subtitle", "Yeni cihaz veya ilk kurulum algılandı. Lütfen aktivasyon kodunu almak için Machine ID'nizi gönderin." },
                { "MachineId", "Machine ID" },
                { "Subscription", "Aktivasyon talep etmek için Abonelik Planı seçin:" },
                { "Sub3Years", "3 Yıllık Plan (Özel Teklif)" },
                { "SubAnnual", "Yıllık Plan (12 Ay)" },
                { "SubSemi", "Yarı Yıllık Plan (6 Ay)" },
                { "SubMonthly", "Aylık Plan (30 Gün)" },
                { "BtnWhatsApp", "WhatsApp üzerinden talep et" },
                { "BtnEmail", "E-posta üzerinden talep et" },
                { "KeyLabel", "Aktivasyon Kodu" },
                { "BtnActivate", "Etkinleştir" },
                
                { "MsgCopiedTitle", "Kopyalandı" },
                { "MsgCopiedDesc", "Makine kimliği başarıyla kopyalandı. Aktivasyon kodunu almak için geliştiriciye gönderin." },
                { "MsgEnterCode", "Lütfen aktivasyon kodunu girin" },
                { "MsgSuccessTitle", "Aktivasyon Başarılı" },
                { "MsgSuccessDesc", "Sistem başarıyla etkinleştirildi!" },
                { "MsgInvalidCode", "Geçersiz aktivasyon kodu" },
                { "MsgWhatsAppFail", "WhatsApp otomatik olarak açılamadı. Lütfen mesajı +000 00 000 0000 numarasına manuel olarak gönderin:\n\n{0}" },
                { "MsgEmailFailTitle", "Aktivasyon Talebi" },
                { "MsgEmailFailDesc", "Lütfen makine kimliğinizle birlikte activation@support.example adresine e-posta gönderin: {0}" },
                
                { "WhatsAppMsg", "Merhaba, Elvavo Ceph sistemini aktive etmek istiyorum.\nMakine Kimliği: {0}\nTalep Edilen Plan: {1}" },
                { "EmailSubject", "Elvavo Ceph için Aktivasyon Talebi - {0}" },
                { "EmailBody", "Merhaba,\n\nElvavo Ceph sistemine abone olmak ve aktive etmek istiyorum.\n\nMakine Kimliği: {0}\nTalep Edilen Plan: {1}\n\nTeşekkürler." }
            }
        };

        /// <summary>
        /// Fills the machine id, focuses the key box and applies the current language. It also
        /// hooks language changes, and the Unloaded handler undoes that hook.
        /// </summary>
        public ActivationView(MainWindow mainWindow)
        {
            // Must run first because every named element used below (txtMachineId,
            // txtActivationKey and the labels) is created here.
            InitializeComponent();
            _mainWindow = mainWindow;
            
            // Populate Machine ID textbox
            txtMachineId.Text = ActivationManager.GetMachineId();

            // Focus key field
            txtActivationKey.Focus();

            // A null CurrentLang becomes "ar", and that resolved code is handed to SwitchTo. The
            // manager is therefore asked for an explicit language even when it had none.
            var lang = TranslationManager.Instance.CurrentLang ?? "ar";
            TranslationManager.Instance.SwitchTo(lang);
            // TranslationManager.Instance is a long-lived object, and its event keeps a reference
            // to this control until the handler is removed in ActivationView_Unloaded.
            TranslationManager.Instance.LanguageChanged += OnLanguageChanged;
            
            // Called without forceLang, so it reads the language the manager now reports.
            UpdateTexts();

            // The handler removes itself as well as the language subscription, so neither handler
            // is left attached after the control unloads.
            Unloaded += ActivationView_Unloaded;
        }

        /// <summary>
        /// Takes no arguments and passes none, so UpdateTexts reads the language from the manager
        /// each time the event fires.
        /// </summary>
        private void OnLanguageChanged()
        {
            UpdateTexts();
        }

        /// <summary>
        /// Detaches from the singleton's event so the manager no longer calls UpdateTexts on a
        /// control that has left the visual tree.
        /// </summary>
        private void ActivationView_Unloaded(object? sender, RoutedEventArgs e)
        {
            TranslationManager.Instance.LanguageChanged -= OnLanguageChanged;
            Unloaded -= ActivationView_Unloaded;
        }

        /// <summary>
        /// forceLang lets a caller apply a language before the manager has switched to it. Without
        /// forceLang the order is CurrentLang, then "ar". For example, forceLang null and
        /// CurrentLang "it" gives no table entry, so "en" texts are used with left-to-right layout.
        /// </summary>
        private void UpdateTexts(string? forceLang = null)
        {
            // Resolves which language the texts are drawn from before any label is set.
            string currentLang = forceLang ?? TranslationManager.Instance.CurrentLang ?? "ar";
            // An unknown code falls back to English rather than to the "ar" default used for a
            // null language.
            if (!_localTranslations.ContainsKey(currentLang)) currentLang = "en";

            var d = _localTranslations[currentLang];

            // Each element is null-checked before its text is set, so this method tolerates being
            // called when a named element is absent.
            if (txtBackToWelcome != null) txtBackToWelcome.Text = d["Back"];
            if (txtActivationTitle != null) txtActivationTitle.Text = d["Title"];
            if (txtActivationSubtitle != null) txtActivationSubtitle.Text = d["Subtitle"];
            if (txtMachineIdLabel != null) txtMachineIdLabel.Text = d["MachineId"];
            if (txtSubscriptionLabel != null) txtSubscriptionLabel.Text = d["Subscription"];
            if (cbi3Years != null) cbi3Years.Content = d["Sub3Years"];
            if (cbiAnnual != null) cbiAnnual.Content = d["SubAnnual"];
            if (cbiSemiAnnual != null) cbiSemiAnnual.Content = d["SubSemi"];
            if (cbiMonthly != null) cbiMonthly.Content = d["SubMonthly"];
            if (txtBtnWhatsApp != null) txtBtnWhatsApp.Text = d["BtnWhatsApp"];
            if (txtBtnEmail != null) txtBtnEmail.Text = d["BtnEmail"];
            if (txtKeyLabel != null) txtKeyLabel.Text = d["KeyLabel"];
            if (btnActivate != null) btnActivate.Content = d["BtnActivate"];
            
            // Only Arabic flips the layout. Setting FlowDirection on the control mirrors all of
            // its children, including the combo box items and buttons.
            FlowDirection = currentLang == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Each language button carries its language code in Tag. Clicks from other senders, or a
        /// Tag that is not a string, are ignored.
        /// </summary>
        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string lang)
            {
                // Unchecks the btnLanguage toggle once a language has been picked.
                btnLanguage.IsChecked = false;
                // Texts are applied from the clicked code first. If SwitchTo then raises
                // LanguageChanged, OnLanguageChanged applies them again from CurrentLang.
                UpdateTexts(lang);
                TranslationManager.Instance.SwitchTo(lang);
            }
        }

        private void btnBackToWelcome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToWelcome();
        }

        /// <summary>
        /// Copies the id shown in the text box rather than calling GetMachineId again, then
        /// confirms the copy in the current language.
        /// </summary>
        private void btnCopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtMachineId.Text);
            
            // Same language resolution as UpdateTexts without forceLang: null becomes "ar", and a
            // code with no entry becomes "en".
            var lang = TranslationManager.Instance.CurrentLang ?? "ar";
            if (!_localTranslations.ContainsKey(lang)) lang = "en";
            var d = _localTranslations[lang];

            CustomMessageBox.Show(d["MsgCopiedDesc"], d["MsgCopiedTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            AttemptActivation();
        }

        /// <summary>
        /// Pressing Enter in the key box runs the same path as the Activate button. Other keys pass
        /// through untouched.
        /// </summary>
        private void txtActivationKey_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AttemptActivation();
            }
        }

        /// <summary>
        /// Shared by the button and the Enter key. It validates the input locally, asks
        /// ActivationManager to activate, and on success chooses the next screen. On failure it
        /// shows an inline error and stays on this view.
        /// </summary>
        private void AttemptActivation()
        {
            // Hides any earlier error first, so only the outcome of this attempt is shown.
            txtError.Visibility = Visibility.Collapsed;
            // The key comes from a password box. Trim drops spaces or line breaks picked up when
            // pasting, so " ABC \n" is submitted as "ABC".
            string key = txtActivationKey.Password.Trim();
            
            var lang = TranslationManager.Instance.CurrentLang ?? "ar";
            if (!_localTranslations.ContainsKey(lang)) lang = "en";
            var d = _localTranslations[lang];

            // An empty or whitespace-only entry never reaches ActivationManager. The user sees the
            // "enter code" message and the method stops.
            if (string.IsNullOrEmpty(key))
            {
                txtError.Text = d["MsgEnterCode"];
                txtError.Visibility = Visibility.Visible;
                return;
            }

            // A false return shows the invalid-code error in the else branch. A true return
            // continues with a fresh license check.
            if (ActivationManager.Activate(key))
            {
                // Validated before the success box is shown, but the result is only read
                // afterwards. The success message therefore appears even when the status turns out
                // to be ClockTampered.
                var result = ActivationManager.ValidateCurrentLicense();
                CustomMessageBox.Show(d["MsgSuccessDesc"], d["MsgSuccessTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                
                // A clock-tamper status overrides the normal routing and returns before the
                // database is opened.
                if (result.Status == LicenseStatus.ClockTampered)
                {
                    _mainWindow.NavigateToClockTampered(LicenseStatus.ClockTampered);
                    return;
                }

                // The using declaration disposes the context when the method returns. The query
                // just checks whether any user row exists.
                using var db = new AppDbContext();
                // With at least one user the app goes to login. With an empty Users table it goes
                // to first-run setup, so the first account can be created.
                if (db.Users.Any())
                {
                    _mainWindow.NavigateToLogin();
                }
                else
                {
                    _mainWindow.NavigateToFirstRunSetup();
                }
            }
            else
            {
                txtError.Text = d["MsgInvalidCode"];
                txtError.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds a localized request with the machine id and chosen plan. It tries to open
        /// WhatsApp through the default URL handler and shows the text for manual sending if that
        /// fails.
        /// </summary>
        private void btnSendWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            var lang = TranslationManager.Instance.CurrentLang ?? "ar";
            if (!_localTranslations.ContainsKey(lang)) lang = "en";
            var d = _localTranslations[lang];

            // The cast yields null when nothing is selected, and the null matches none of the
            // comparisons below.
            var selectedItem = cmbSubscriptionPlan.SelectedItem as ComboBoxItem;
            // The 3-year label is used when nothing is selected or when cbi3Years is selected. For
            // example, cbiSemiAnnual selected under "de" gives "Halbjahresplan (6 Monate)".
            string plan = d["Sub3Years"]; // Default
            if (selectedItem == cbiAnnual)
                plan = d["SubAnnual"];
            else if (selectedItem == cbiSemiAnnual)
                plan = d["SubSemi"];
            else if (selectedItem == cbiMonthly)
                plan = d["SubMonthly"];

            string machineId = txtMachineId.Text;
            // The plan is sent as its translated label, not as a fixed code, so the receiver sees
            // it in the user's interface language.
            string message = string.Format(d["WhatsAppMsg"], machineId, plan);

            // EscapeDataString turns the newlines, spaces and non-ASCII letters of the message
            // into percent escapes. A newline becomes %0A, so the text survives as a single query
            // value.
            string encodedMsg = Uri.EscapeDataString(message);
            string url = $"https://api.whatsapp.com/send/?phone=000000000000&text={encodedMsg}";

            try
            {
                // UseShellExecute = true makes the shell open the link with the default handler.
                // Without it, Process.Start would try to run the link string as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Any start failure is caught. The dialog embeds the unescaped message so the user
                // can copy it, and it reuses the MsgEmailFailTitle text as its caption.
                CustomMessageBox.Show(string.Format(d["MsgWhatsAppFail"], message), d["MsgEmailFailTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Same plan selection and launch pattern as the WhatsApp handler. Here the target is a
        /// Gmail compose link with a prefilled recipient, subject and body.
        /// </summary>
        private void btnSendEmail_Click(object sender, RoutedEventArgs e)
        {
            var lang = TranslationManager.Instance.CurrentLang ?? "ar";
            if (!_localTranslations.ContainsKey(lang)) lang = "en";
            var d = _localTranslations[lang];

            var selectedItem = cmbSubscriptionPlan.SelectedItem as ComboBoxItem;
            string plan = d["Sub3Years"];
            if (selectedItem == cbiAnnual)
                plan = d["SubAnnual"];
            else if (selectedItem == cbiSemiAnnual)
                plan = d["SubSemi"];
            else if (selectedItem == cbiMonthly)
                plan = d["SubMonthly"];

            string machineId = txtMachineId.Text;
            
            // The subject and body are escaped separately because each fills its own query
            // parameter. An unescaped & or newline in the body would otherwise split or cut off
            // the link.
            string subject = Uri.EscapeDataString(string.Format(d["EmailSubject"], machineId));
            string body = Uri.EscapeDataString(string.Format(d["EmailBody"], machineId, plan));

            // view=cm opens Gmail's compose screen in the browser, so this path works without a
            // local mail client.
            string url = $"https://mail.google.com/mail/?view=cm&fs=1&to=activation@support.example&su={subject}&body={body}";

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Unlike the WhatsApp fallback, this dialog shows only the machine id, not the
                // plan or the composed body.
                CustomMessageBox.Show(string.Format(d["MsgEmailFailDesc"], machineId), d["MsgEmailFailTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
