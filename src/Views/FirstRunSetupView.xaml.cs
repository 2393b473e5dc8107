/*
 * Creates the first doctor account. It checks the entered username and passwords, hashes the
 * password, saves a User through the injected AppDbContext, re-checks the license, and then moves
 * the MainWindow to the clock-tampered, expired-license or login screen. Labels come from a
 * per-view table of six languages. The view follows TranslationManager's shared LanguageChanged
 * event from construction until it unloads. Arabic is the default language and switches the layout
 * to right-to-left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Collections.Generic;
using TorriBex.Data;
using TorriBex.Models;
using TorriBex.Helpers;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class FirstRunSetupView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Supplied by the caller and used for both the existence check and the insert; the view
        /// never disposes it, so its lifetime belongs to whoever constructed the view.
        /// </summary>
        private readonly AppDbContext _dbContext;
        /// <summary>
        /// Owner of screen navigation; every exit from this view (back, success routing) goes
        /// through it.
        /// </summary>
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Keyed first by language code, then by text key. Lookups use the indexer, which throws
        /// for a missing key, so every inner dictionary must carry the same sixteen keys that
        /// UpdateTexts and btnSaveAndStart_Click read. A new language needs all of them, or it will
        /// fail the first time an absent key is requested.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _localTranslations = new Dictionary<string, Dictionary<string, string>>()
        {
            ["ar"] = new Dictionary<string, string>()
            {
                { "Back", "العودة للخلف" },
                { "Title", "تهيئة النظام - إنشاء حساب الطبيب" },
                { "Subtitle", "أدخل بياناتك لتأمين المنظومة محلياً" },
                { "Note", "ملاحظة: هذا الترخيص والنسخة مخصصة لحساب طبيب واحد فقط على هذا الجهاز" },
                { "UserLabel", "اسم المستخدم / الطبيب" },
                { "PassLabel", "كلمة المرور" },
                { "ConfirmLabel", "تأكيد كلمة المرور" },
                { "BtnSave", "حفظ وبدء الاستخدام" },
                { "BrandSub", "المنظومة الاحترافية للتحليل التشخيصي عالي الدقة" },
                { "ErrUserReq", "الرجاء إدخال اسم المستخدم / الطبيب" },
                { "ErrPassReq", "الرجاء إدخال كلمة المرور" },
                { "ErrPassLen", "كلمة المرور يجب أن لا تقل عن 3 أحرف/أرقام" },
                { "ErrPassMatch", "كلمة المرور وتأكيد كلمة المرور غير متطابقين" },
                { "ErrUserExist", "اسم المستخدم موجود مسبقاً، يرجى اختيار اسم آخر" },
                { "SuccessMsg", "تم إنشاء حساب الإدارة الخاص بك بنجاح! يمكنك استخدام هذه البيانات لتسجيل الدخول في أي وقت." },
                { "SuccessTitle", "تمت التهيئة بنجاح" }
            },
            ["en"] = new Dictionary<string, string>()
            {
                { "Back", "Go Back" },
                { "Title", "System Setup - Create Doctor Account" },
                { "Subtitle", "Enter your details to secure the system locally" },
                { "Note", "Note: This license and version is dedicated to a single doctor account on this device" },
                { "UserLabel", "Username / Doctor Name" },
                { "PassLabel", "Password" },
                { "ConfirmLabel", "Confirm Password" },
                { "BtnSave", "Save and Start Using" },
                { "BrandSub", "Professional platform for high-precision diagnostic analysis" },
                { "ErrUserReq", "Please enter Username / Doctor Name" },
                { "ErrPassReq", "Please enter Password" },
                { "ErrPassLen", "Password must be at least 3 characters/digits" },
                { "ErrPassMatch", "Password and Confirm Password do not match" },
                { "ErrUserExist", "Username already exists, please choose another name" },
                { "SuccessMsg", "Your admin account has been created successfully! You can use these credentials to log in anytime." },
                { "SuccessTitle", "Setup Successful" }
            },
            ["fr"] = new Dictionary<string, string>()
            {
                { "Back", "Retour" },
                { "Title", "Configuration du système - Créer un compte médecin" },
                { "Subtitle", "Saisissez vos informations pour sécuriser le système localement" },
                { "Note", "Remarque : Cette licence et cette version sont dédiées à un seul compte de médecin sur cet appareil" },
                { "UserLabel", "Nom d'utilisateur / Nom du médecin" },
                { "PassLabel", "Mot de passe" },
                { "ConfirmLabel", "Confirmer le mot de passe" },
                { "BtnSave", "Enregistrer et commencer" },
                { "BrandSub", "Plateforme professionnelle d'analyse diagnostique de haute précision" },
                { "ErrUserReq", "Veuillez saisir le nom d'utilisateur / nom du médecin" },
                { "ErrPassReq", "Veuillez saisir le mot de passe" },
                { "ErrPassLen", "Le mot de passe doit comporter au moins 3 caractères/chiffres" },
                { "ErrPassMatch", "Le mot de passe et la confirmation ne correspondent pas" },
                { "ErrUserExist", "Le nom d'utilisateur existe déjà, veuillez en choisir un autre" },
                { "SuccessMsg", "Votre compte administrateur a été créé avec succès ! Vous pouvez utiliser ces identifiants pour vous connecter à tout moment." },
                { "SuccessTitle", "Configuration réussie" }
            },
            ["es"] = new Dictionary<string, string>()
            {
                { "Back", "Volver" },
                { "Title", "Configuración del sistema - Crear cuenta de médico" },
                { "Subtitle", "Ingrese sus datos para asegurar el sistema localmente" },
                { "Note", "Nota: Esta licencia y versión están dedicadas a una sola cuenta de médico en este dispositivo" },
                { "UserLabel", "Nombre de usuario / Nombre del médico" },
                { "PassLabel", "Contraseña" },
                { "ConfirmLabel", "Confirmar contraseña" },
                { "BtnSave", "Guardar y empezar a usar" },
                { "BrandSub", "Plataforma profesional para análisis de diagnóstico de alta precisión" },
                { "ErrUserReq", "Ingrese el nombre de usuario / nombre del médico" },
                { "ErrPassReq", "Ingrese la contraseña" },
                { "ErrPassLen", "La contraseña debe tener al menos 3 caracteres/dígitos" },
                { "ErrPassMatch", "La contraseña y la confirmación no coinciden" },
                { "ErrUserExist", "El nombre de usuario ya existe, elija otro nombre" },
                { "SuccessMsg", "¡Su cuenta de administrador ha sido creada con éxito! Puede usar estas credenciales para iniciar sesión en cualquier momento." },
                { "SuccessTitle", "Configuración exitosa" }
            },
            ["de"] = new Dictionary<string, string>()
            {
                { "Back", "Zurück" },
                { "Title", "System-Setup - Arztkonto erstellen" },
                { "Subtitle", "Geben Sie Ihre Daten ein, um das System lokal zu sichern" },
                { "Note", "Hinweis: Diese Lizenz und Version sind für ein einziges Arztkonto auf diesem Gerät vorgesehen" },
                { "UserLabel", "Benutzername / Name des Arztes" },
                { "PassLabel", "Passwort" },
                { "ConfirmLabel", "Passwort bestätigen" },
                { "BtnSave", "Speichern und verwenden" },
                { "BrandSub", "Professionelle Plattform für hochpräzise diagnostische Analysen" },
                { "ErrUserReq", "Bitte Benutzernamen / Namen des Arztes eingeben" },
                { "ErrPassReq", "Bitte Passwort eingeben" },
                { "ErrPassLen", "Das Passwort muss mindestens 3 Zeichen/Ziffern lang sein" },
                { "ErrPassMatch", "Passwort und Passwortbestätigung stimmen nicht überein" },
                { "ErrUserExist", "Benutzername existiert bereits, bitte wählen Sie einen anderen Namen" },
                { "SuccessMsg", "Ihr Administratorkonto wurde erfolgreich erstellt! Sie können diese Anmeldeinformationen verwenden, um sich jederzeit anzumelden." },
                { "SuccessTitle", "Einrichtung erfolgreich" }
            },
            ["tr"] = new Dictionary<string, string>()
            {
                { "Back", "Geri Dön" },
                { "Title", "Sistem Kurulumu - Doktor Hesabı Oluştur" },
                { "Subtitle", "Sistemi yerel olarak güvence altına almak için bilgilerinizi girin" },
                { "Note", "Not: Bu lisans ve sürüm, bu cihazdaki tek bir doktor hesabına adanmıştır" },
                { "UserLabel", "Kullanıcı Adı / Doktor Adı" },
                { "PassLabel", "Şifre" },
                { "ConfirmLabel", "Şifreyi Onayla" },
                { "BtnSave", "Kaydet ve Kullanmaya Başla" },
                { "BrandSub", "Yüksek hassasiyetli teşhis analizi için profesyonel platform" },
                { "ErrUserReq", "Lütfen Kullanıcı Adı / Doktor Adı girin" },
                { "ErrPassReq", "Lütfen Şifre girin" },
                { "ErrPassLen", "Şifre en az 3 karakter/rakam olmalıdır" },
                { "ErrPassMatch", "Şifre ve Şifreyi Onayla eşleşmiyor" },
                { "ErrUserExist", "Kullanıcı adı zaten var, lütfen başka bir isim seçin" },
                { "SuccessMsg", "Yönetici hesabınız başarıyla oluşturuldu! İstediğiniz zaman giriş yapmak için bu kimlik bilgilerini kullanabilirsiniz." },
                { "SuccessTitle", "Kurulum Başarılı" }
            }
        };

        public FirstRunSetupView(MainWindow mainWindow, AppDbContext dbContext)
        {
            // Stored before InitializeComponent, although nothing in the constructor reads it; it
            // is first used when the save button is clicked.
            _dbContext = dbContext;
            InitializeComponent();
            _mainWindow = mainWindow;
            // Puts the cursor in the username box so the user can type immediately.
            txtUsername.Focus();
            
            // Set initial language state from the current language or default to Arabic
            string initLang = TranslationManager.Instance.CurrentLang ?? "ar";
            // Re-applies the current language, or Arabic when none is set, so TranslationManager
            // has a definite value before UpdateTexts reads CurrentLang.
            TranslationManager.Instance.SwitchTo(initLang);
            
            // Subscribe to language changed event
            TranslationManager.Instance.LanguageChanged += OnLanguageChanged;
            // Fills the labels once now; later changes arrive through OnLanguageChanged.
            UpdateTexts();
            
            // Needed because TranslationManager.Instance is shared: its event holds a reference to
            // this view until the handler is removed, so without this the view would stay
            // reachable and keep updating after it leaves the screen.
            this.Unloaded += FirstRunSetupView_Unloaded;
        }

        /// <summary>
        /// Runs for language switches made anywhere that go through TranslationManager, not only
        /// those made by this view's own buttons.
        /// </summary>
        private void OnLanguageChanged()
        {
            UpdateTexts();
        }

        private void FirstRunSetupView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches from the shared event; the handler then removes itself so a repeated
            // Unloaded does not try again.
            TranslationManager.Instance.LanguageChanged -= OnLanguageChanged;
            this.Unloaded -= FirstRunSetupView_Unloaded;
        }

        /// <summary>
        /// forceLang wins over CurrentLang, which wins over Arabic. Any code not in the table falls
        /// back to English, for example "it" becomes "en", while a null language becomes "ar".
        /// </summary>
        private void UpdateTexts(string? forceLang = null)
        {
            string activeLang = forceLang ?? TranslationManager.Instance.CurrentLang ?? "ar";
            
            if (!_localTranslations.ContainsKey(activeLang)) 
                activeLang = "en";

            var dict = _localTranslations[activeLang];

            // Each named element is null-checked before it is set, so a call that arrives before
            // the XAML fields exist does nothing for that element instead of throwing.
            if (txtBack != null) txtBack.Text = dict["Back"];
            if (txtTitle != null) txtTitle.Text = dict["Title"];
            if (txtSubtitle != null) txtSubtitle.Text = dict["Subtitle"];
            if (txtNote != null) txtNote.Text = dict["Note"];
            if (txtUserLabel != null) txtUserLabel.Text = dict["UserLabel"];
            if (txtPassLabel != null) txtPassLabel.Text = dict["PassLabel"];
            if (txtConfirmLabel != null) txtConfirmLabel.Text = dict["ConfirmLabel"];
            if (btnSaveAndStart != null) btnSaveAndStart.Content = dict["BtnSave"];
            if (txtBrandSubtitle != null) txtBrandSubtitle.Text = dict["BrandSub"];

            // Only Arabic flips the whole control to right-to-left; all five other languages, and
            // the English fallback, lay out left-to-right.
            this.FlowDirection = activeLang == "ar" ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Language buttons carry their code in Tag; a sender that is not a Button or has no string
        /// Tag is ignored.
        /// </summary>
        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string langCode)
            {
                // Unchecks the language toggle, closing whatever is bound to its checked state.
                btnLanguage.IsChecked = false;
                // Passes the code directly so the labels change to the chosen language without
                // depending on CurrentLang, which SwitchTo only updates afterwards.
                UpdateTexts(langCode);
                TranslationManager.Instance.SwitchTo(langCode);
            }
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, showing that one message and
        /// focusing the field to correct. Only input that passes every check reaches the database.
        /// </summary>
        private void btnSaveAndStart_Click(object sender, RoutedEventArgs e)
        {
            // Clears any earlier error so a successful attempt does not leave a stale message
            // showing.
            txtError.Visibility = Visibility.Collapsed;
            // Only the username is trimmed; both passwords are used exactly as typed, including
            // leading or trailing spaces.
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Password;
            string confirmPassword = txtConfirmPassword.Password;

            // Same fallback as UpdateTexts, so error messages match the language of the labels.
            var currentLanguage = TranslationManager.Instance.CurrentLang ?? "ar";
            if (!_localTranslations.ContainsKey(currentLanguage)) currentLanguage = "en";
            var t = _localTranslations[currentLanguage];

            // Client-side validation
            if (string.IsNullOrWhiteSpace(username))
            {
                // Whitespace-only names are rejected here, and trimming has already removed outer
                // spaces.
                ShowError(t["ErrUserReq"]);
                txtUsername.Focus();
                return;
            }

            // A password made only of spaces is rejected, but one with at least one visible
            // character is kept whole.
            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError(t["ErrPassReq"]);
                txtPassword.Focus();
                return;
            }

            // Counts raw characters, so "ab" fails while "abc" and " ab" both pass.
            if (password.Length < 3)
            {
                ShowError(t["ErrPassLen"]);
                txtPassword.Focus();
                return;
            }

            // Ordinal, case-sensitive comparison: "Abc" and "abc" are treated as different.
            if (password != confirmPassword)
            {
                ShowError(t["ErrPassMatch"]);
                txtConfirmPassword.Focus();
                return;
            }

            try
            {
                // EnsureCreated builds the database and schema when they are missing, so the Users
                // queries below work on a brand-new install; when the database already exists it
                // leaves it unchanged.
                var db = _dbContext;
                db.Database.EnsureCreated();

                // Check if username already exists
                if (db.Users.Any(u => u.Username == username))
                {
                    // Stops before hashing or inserting, so a duplicate name writes nothing.
                    ShowError(t["ErrUserExist"]);
                    txtUsername.Focus();
                    return;
                }

                // Hash the password
                string hashedPassword = PasswordHelper.HashPassword(password);

                // Create Admin User
                var newUser = new User
                {
                    Username = username,
                    PasswordHash = hashedPassword,
                    Role = "Admin",
                    IsAdmin = !db.Users.Any() // True only if this is the first user
                };

                // The user is only tracked until SaveChanges; if saving throws, the catch below
                // shows the error and navigation does not happen.
                db.Users.Add(newUser);
                db.SaveChanges();

                // Shown and dismissed before any navigation, so the user sees confirmation on this
                // screen.
                CustomMessageBox.Show(
                    t["SuccessMsg"],
                    t["SuccessTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Re-validate the license before choosing the next screen
                var freshState = ActivationManager.ValidateCurrentLicense();
                // Only ClockTampered and Expired get their own screens; every other status,
                // including any other invalid one, continues to login.
                if (freshState.Status == LicenseStatus.ClockTampered)
                    _mainWindow.NavigateToClockTampered(LicenseStatus.ClockTampered);
                else if (freshState.Status == LicenseStatus.Expired)
                    _mainWindow.NavigateToExpiredLicense();
                else
                    _mainWindow.NavigateToLogin();
            }
            catch (Exception ex)
            {
                // Any failure from EnsureCreated, the queries, hashing or SaveChanges lands here.
                // The database's own message is appended to a prefix that is not taken from
                // _localTranslations, so the prefix reads the same in every language.
                ShowError("حدث خطأ أثناء حفظ البيانات: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the text and makes txtError visible; the next save attempt hides it again at its
        /// first step.
        /// </summary>
        private void ShowError(string message)
        {
            txtError.Text = message;
            txtError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Leaves without saving; anything typed on this screen is discarded.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToWelcome();
        }
    }
}
