/*
 * Runs the installer window. At start-up it reads the command line and picks one of three modes:
 * install, copy itself to the temp folder and hand over to that copy, or uninstall from that copy.
 * The install and uninstall paths each build an installer object, subscribe to its events, start
 * the work once the window has loaded, and then exit the process. Handlers post their UI changes
 * through the SynchronizationContext captured in the constructor. Language, click id and release
 * channel live in static fields, which the filename parser, the registry and the language handler
 * fill before the installer is built.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;
using ZentaVik.Controls.Controls.WindowComponents.AcrylicWindow;
using log4net;
using MobileConcepts.Helpers;
using WPFLocalizeExtension.Engine;
using WebInstaller;
using WebInstaller.Extensions;
using WebInstaller.Helpers;
using WebInstaller.Helpers.Logging;
using WebInstaller.Helpers.Registry;
using WebInstaller.Installer;
using WebInstaller.Theming;

namespace WebInstaller.Views
{
    public partial class MainWindow
    {
        //Note: Initialisiert den Logger statisch und ermöglicht so Logging innerhalb aller Methoden, die auf diese Klasse zugreifen
        public static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Install is the default. UninstallStep1 comes from "/uninstall" and starts a temp copy
        /// with "/continue". That copy runs as UninstallStep2 and does the actual removal.
        /// </summary>
        private enum InstallerMode{
            Install, UninstallStep1, UninstallStep2
        }
        
        /// <summary>
        /// Starts as "en" in the constructor. It is then replaced by a supported system, filename
        /// or registry language, and it names the EULA resource to load.
        /// </summary>
        private static string _language;
        /// <summary>
        /// Stays null unless the filename carries "dev" or "beta" in the click-id position. It is
        /// passed unchanged to WebBasedInstaller.
        /// </summary>
        private static string _releaseChannel;

        /// <summary>
        /// UI-thread context captured in the constructor. Progress, title, EULA and prompt handlers
        /// post through it so that controls are touched only on that thread.
        /// </summary>
        private readonly SynchronizationContext _currentContext;
        private InstallerMode _installerMode;
        /// <summary>
        /// Set when the installer asks for the terms. The Accept or Decline buttons complete it
        /// with true or false.
        /// </summary>
        private TaskCompletionSource<bool> _termsAndConditionsTask;
        
        

        /// <summary>
        /// Order matters here. Networking defaults come first, then the UI context and scheduler,
        /// then the default language, logging, the XAML controls, and only then the command-line
        /// handling that uses those controls. Any exception is logged, not rethrown.
        /// </summary>
        public MainWindow() {
            try {
                // Requests are sent without the Expect: 100-continue handshake, so request bodies
                // go out without waiting for a 100 response.
                ServicePointManager.Expect100Continue = false;
                //Aktivieren der notwendigen Sicherheitsstandards
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

                ServicePointManager.EnableDnsRoundRobin = true;
                // DNS entries are refreshed every 600000 ms (ten minutes). Round robin spreads
                // connections over the addresses returned.
                ServicePointManager.DnsRefreshTimeout = (int) TimeSpan.FromMinutes(10).TotalMilliseconds;


                // The constructor runs on the UI thread, so this is the dispatcher context that
                // later Post calls rely on.
                _currentContext = SynchronizationContext.Current;

                // Ensure that we have the current scheduler of the UI thread so that we can run something
                // on the UI thread.
                Globals.MainTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();




                // The fallback language. It is used when neither the system culture nor the
                // filename or registry yields a supported one.
                _language = "en";

                //Logging Methode von Log4Net aufrufen
                Logger.Setup();

                Log.Info(string.Format("WebInstaller version {0} launched with params {1}",
                    Assembly.GetExecutingAssembly().GetName().Version,
                    string.Join(" ", Environment.GetCommandLineArgs())));

                // Must run before HandleCommandLine, because the install and uninstall paths set
                // the texts and visibility of GridProgress, StepTitle and the other controls.
                InitializeComponent();

                // Async void. The constructor does not wait for it, and its exceptions are caught
                // and logged inside it.
                HandleCommandLine();
                
                SetWindowDecoration(true , false , false, true , false);
            } catch (Exception ex) {
                Log.Error(HelperFunctions.ExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Picks the mode, sets the title, then dispatches. Install resolves the click id, applies
        /// the language and starts the web installer. UninstallStep1 hands off to a temp copy and
        /// exits. UninstallStep2 runs the uninstaller in this process.
        /// </summary>
        private async void HandleCommandLine() {
            try {
                Log.Info("Parsing command line");

                string[] args = Environment.GetCommandLineArgs();

                _installerMode = InstallerMode.Install;
                // Substring test on each argument, including the exe path in args[0]. The first
                // argument containing either switch decides, so "/uninstall" wins when it comes
                // before "/continue".
                foreach (string arg in args) {
                    if (arg.Contains("/uninstall")) {
                        _installerMode = InstallerMode.UninstallStep1;
                        break;
                    }

                    if (arg.Contains("/continue")) {
                        _installerMode = InstallerMode.UninstallStep2;
                        break;
                    }
                }

                ChangeTitle();

                Log.Info("Installation mode is " + _installerMode);
                switch (_installerMode) {
                    case InstallerMode.Install:
                        string clickId = HandleInstallationCommandLine();
                        
                        // Exact element match, unlike the substring test above. With "/upgrade" a
                        // non-empty ClickId stored under the product's registry key replaces the
                        // one from the filename. A registry error clears the click id completely.
                        if (args.Contains("/upgrade")) {
                            try {
                                using (var key = RegistryHelper.GetLocalMaschineRegistry()
                                    .OpenSubKey(@"Software\" + ApplicationThemeManager.Current.ProductNameShort)) {
                                    if (key != null) {
                                        var stClickId = (key.GetValue("ClickId", string.Empty) as string);
                                        if(!string.IsNullOrEmpty(stClickId))
                                            clickId = stClickId;
                                    }
                                }
                            } catch {
                                clickId = string.Empty;
                            }
                        }
                        // Applies the language chosen by HandleInstallationCommandLine before the
                        // installer reads _language.
                        WebInstaller_OnLanguageChanged(_language);
                        StartWebInstaller(clickId);
                        break;
                    case InstallerMode.UninstallStep1:
                        // The temp copy is started first. This process then exits with code 0 and
                        // leaves the uninstall to the copy.
                        await CopyToTempAndContinueUninstallation().ConfigureAwait(true);
                        Environment.Exit(0);
                        break;
                    case InstallerMode.UninstallStep2:
                        UninstallZentaVik();
                        break;
                }
            } catch (Exception ex) {
                Log.Error(HelperFunctions.ExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Posted to the UI context because it is also called from the Culture setter. The title is
        /// the translated "Title" or "uninstallTitle" pattern filled with the product name,
        /// followed by " - " and the assembly version.
        /// </summary>
        private void ChangeTitle() {
            // Change the title in the UI context
            _currentContext.Post(
                d => {
                    if (_installerMode == InstallerMode.Install) {
                        Title = string.Format(
                            CgTranslationExtension._T("Title", ""
                                , true
                            )
                            , ApplicationThemeManager.Current.ProductName);

                        Title = Title +
                                " - " + Assembly
                                    .GetExecutingAssembly()
                                    .GetName().Version;
                    } else {
                        Title = string.Format(
                            CgTranslationExtension._T("uninstallTitle", ""
                                ,
                                true
                            ), ApplicationThemeManager.Current.ProductName);
                        Title = Title +
                                " - " + Assembly
                                    .GetExecutingAssembly()
                                    .GetName().Version;
                    }
                }
                , null
            );
        }

        #region Methoden zur Deinstallation

        /// <summary>
        /// Language order: the registry value if it is supported, otherwise the installed UI
        /// language if supported, otherwise the current _language. The uninstaller targets Program
        /// Files\&lt;ProductName&gt; and starts only after the window loads and the user confirms.
        /// </summary>
        private void UninstallZentaVik() {
            string lang = RegistryHelper.GetInstallationLanguage();
            if (string.IsNullOrEmpty(lang) || Array.IndexOf(Globals.SupportedLanguages, lang.ToLower()) == -1) {
                var systemLang = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName
                    .ToLower();
                lang = Array.IndexOf(Globals.SupportedLanguages, systemLang) > -1 ? systemLang : _language;
            }

            _language = lang;
            WebInstaller_OnLanguageChanged(_language);
            Visibility = Visibility.Visible;
            GridProgress.Visibility = Visibility.Visible;
            GridTermsAndConditions.Visibility = Visibility.Hidden;
            StepTitle.Text = CgTranslationExtension
                ._T("StepUninstallTitle", "", true)
                .ToUpper();
            StepContent.Text = CgTranslationExtension._T(
                "StepUninstallContent", "", true);

            UnInstaller unInstaller = new UnInstaller(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                , ApplicationThemeManager.Current.ProductName));

            unInstaller.OnInstallationProgressChanged += WebInstaller_OnInstallationProgressChanged;

            // Runs once the window has loaded, so the status label and the message box appear over
            // a visible window.
            Loaded += (s, e) => {
                LblStatus.Content = String.Format(
                    CgTranslationExtension._T("uninstallTitle", "", true)
                    , ApplicationThemeManager.Current.ProductName);

                // This needs to be enqueued, so that processes that are running up and shutting down can complete their work
                _currentContext.Post(async d => {
                    
                        // Answering No exits at once with code 0, and nothing is removed.
                        if (MessageBox.Show(String.Format(
                                CgTranslationExtension._T(
                                    "uninstallQuestion", "", true)
                                , ApplicationThemeManager.Current.ProductName)
                            , ApplicationThemeManager.Current.ProductName, MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                        Environment.Exit(0);
                        return;
                        }
                        // The process exits after the uninstallation task completes, whatever its
                        // outcome.
                        await unInstaller.StartUninstallation().ConfigureAwait(true);
                        Environment.Exit(0);
                }, null);
            };
        }

        /// <summary>
        /// Copies the running executable to the temp folder under a new GUID name, such as
        /// "&lt;temp&gt;\&lt;guid&gt;.exe". It then starts that copy with "/continue" on a worker
        /// thread. File.Copy throws if the target exists, and the fresh GUID keeps it from
        /// clashing.
        /// </summary>
        private static Task CopyToTempAndContinueUninstallation() {
            return Task.Run(async () => {
                var newFilename = $"{Path.GetTempPath()}{Guid.NewGuid()}.exe";

                File.Copy(Assembly.GetExecutingAssembly().Location, newFilename);
                
                await ProcessHelpers.RunProcessAsync(newFilename, "/continue", false, true).ConfigureAwait(false);
            });
        }

        #endregion

        /// <summary>
        /// Shows the progress grid with the step 1 texts. It builds the installer for Program
        /// Files\&lt;ProductName&gt; with the base URI, language, click id and release channel, and
        /// wires its events back to this window.
        /// </summary>
        private void StartWebInstaller(string clickId) {
            Visibility = Visibility.Visible;
            GridProgress.Visibility = Visibility.Visible;
            GridTermsAndConditions.Visibility = Visibility.Hidden;
            StepTitle.Text = CgTranslationExtension
                ._T("Step1Title", "", true)
                .ToUpper();
            StepContent.Text = CgTranslationExtension._T(
                "Step1Content", "", true);

            WebBasedInstaller webInstaller = new WebBasedInstaller(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                    , ApplicationThemeManager.Current.ProductName),
                new Uri(ApplicationThemeManager.Current.GetBaseInstallerUri()), _language, clickId, _releaseChannel);

            webInstaller.OnInstallationProgressChanged += WebInstaller_OnInstallationProgressChanged;
            webInstaller.OnShowTermsAndConditions += WebInstaller_OnShowTermsAndConditions;
            webInstaller.OnLanguageChanged += WebInstaller_OnLanguageChanged;
            webInstaller.OnUninstallerStartMenuNameRequired += WebInstaller_OnUninstallerStartMenuNameRequired;
            webInstaller.OnCloseRunningProcesses += WebInstaller_OnCloseRunningProcesses;
            // Runs after the window has loaded. DNS resolver and API setup is awaited before the
            // installation starts. A failure message appears only when the installation reports
            // failure and was not cancelled. The process always ends by hiding, finalizing
            // tracking, closing and exiting.
            Loaded += async (
                s
                , e) => {
                
                await App.SetupDnsResolverAndTestApi();   
                bool installationDone = await webInstaller.StartInstallation();
                
                if (!installationDone && !webInstaller.IsCancellationRequested) {
                    MessageBox.Show(string.Format(
                        CgTranslationExtension
                            ._T("InstallationFailed", "", true), ApplicationThemeManager.Current.ProductName)
                        , Title
                        , MessageBoxButton.OK
                        , MessageBoxImage.Hand);
                
                }
                
                // Hiding first makes Visibility no longer Visible. Without it, the Closing handler
                // below would cancel this Close and cancel the installer instead.
                Hide();
                await Globals.TrackingInitializer.FinalizeTracking();
                Close();
                Environment.Exit(0);
            };
            // A user close while the window is visible is turned into a hide plus a cancellation
            // request. The Loaded handler then finishes the shutdown once StartInstallation
            // returns.
            Closing += (s, e) => {
                if (Visibility == Visibility.Visible) {
                    e.Cancel = true;
                    Hide();
                    webInstaller.CancelInstallation();
                }
            };
        }

        /// <summary>
        /// Derives language, click id and release channel from the exe filename, which has the form
        /// "&lt;name&gt;_&lt;a&gt;_&lt;b&gt;.exe" or "&lt;name&gt;_&lt;a&gt;.exe". Two-character
        /// parts are language candidates. Longer parts are click-id candidates.
        /// </summary>
        private static string HandleInstallationCommandLine()
        {
            string clickID = string.Empty;
            string systemLang = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToLower();
            // The system UI language is applied first, so a supported language found in the
            // filename overrides it.
            if (Array.IndexOf(Globals.SupportedLanguages, systemLang) > -1) _language = systemLang;

            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 0)
            {
                string filename = Path.GetFileName(args[0]);
                if (!string.IsNullOrEmpty(filename))
                {
                    // For "Setup_de_abc123.exe": group 2 is "de" and group 3 is "abc123". Group 3
                    // becomes the click id, because it is longer than two characters and is
                    // checked before group 2. If "de" is supported, it becomes the language.
                    Regex rg = new Regex(@"(.*)_([a-zA-Z0-9]{2,})_([a-zA-Z0-9]{2,})(.*)\.exe");
                    Match m = rg.Match(filename);
                    if (m.Success)
                    {
                        string lang1 = m.Groups[2].Value;
                        string lang2 = m.Groups[3].Value;
                        if (lang2.Length > 2) clickID = lang2;
                        else if (lang1.Length > 2) clickID = lang1;
                        if (lang2.Length == 2 && Array.IndexOf(Globals.SupportedLanguages, lang2.ToLower()) > -1)
                            _language = lang2.ToLower();
                        // Checked after group 3, so when both parts are supported two-letter
                        // codes, group 2 decides the language.
                        if (lang1.Length == 2 && Array.IndexOf(Globals.SupportedLanguages, lang1.ToLower()) > -1)
                            _language = lang1.ToLower();
                        string lowerClickId = clickID.ToLower();
                        
                        // "dev" and "beta" in any case select a release channel rather than a
                        // click id, so the click id stays empty.
                        if (lowerClickId.Equals("dev") || lowerClickId.Equals("beta")) {
                            clickID = String.Empty;
                            _releaseChannel = lowerClickId;
                        }
                    }
                    else
                    {
                        // Tried only when the two-part pattern fails. "Setup_fr.exe" yields the
                        // language "fr" if supported. "Setup_abc123.exe" yields the click id
                        // "abc123".
                        Regex rg2 = new Regex(@"(.*)_([a-zA-Z0-9]{2,})(.*)\.exe");
                        m = rg2.Match(filename);
                        if (m.Success)
                        {
                            string lang = m.Groups[2].Value;
                            if (lang.Length > 2) clickID = lang;
                            if (lang.Length == 2 && Array.IndexOf(Globals.SupportedLanguages, lang.ToLower()) > -1)
                                _language = lang.ToLower();
                            string clickIdLower = clickID.ToLower();
                            if (clickIdLower.Equals("dev") || clickIdLower.Equals("beta")) {
                                clickID = string.Empty;
                                _releaseChannel = clickIdLower;
                            }
                        }
                    }
                }
            }

            Log.Info("Using Language: " + _language);
            string validClick = string.IsNullOrWhiteSpace(clickID) ? "NOT SET" : clickID;
            Log.Info("Using ClickID: " + validClick);
            return clickID;
        }

        /// <summary>
        /// Maps a step's 0–100 percentage into that step's slice of the overall bar. For example,
        /// 50 within 11–70 gives 59 × 0.5 = 29.5, truncated to 29, plus 11, so 40.
        /// </summary>
        private static int CorrectProgressForStep(int currentProgress, int start, int end) {
            int progressAvailable = end - start;
            return (int)((currentProgress / 100f) * progressAvailable) + start;
        }

        /// <summary>
        /// Applies the culture to the localization dictionary, the defaults for new threads and the
        /// current thread. It then refreshes the title and the tracking application information.
        /// </summary>
        private CultureInfo Culture {
            set
            {
                Log.Info(String.Format("Changing language to {0}", value));
                LocalizeDictionary.Instance.SetCurrentThreadCulture = true;
                LocalizeDictionary.Instance.Culture = value;
                CultureInfo.DefaultThreadCurrentCulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
                Thread.CurrentThread.CurrentCulture = value;
                Thread.CurrentThread.CurrentUICulture = value;

                ChangeTitle();
                // Sends _language, not the culture value. WebInstaller_OnLanguageChanged sets
                // _language before assigning Culture, so both agree.
                Globals.TrackingInitializer?.SetBaseApplicationInformation(
                    _language
                );
             }
        }

        /// <summary>
        /// Unsupported languages are ignored, so _language and the culture stay unchanged. The
        /// support check is case-insensitive, but _language keeps the case of the input.
        /// </summary>
        private void WebInstaller_OnLanguageChanged(string newLanguage)
        {
            if (Array.IndexOf(Globals.SupportedLanguages, newLanguage.ToLower()) > -1)
            {
                _language = newLanguage;
                Culture = new CultureInfo(newLanguage);
            }
        }

        private string WebInstaller_OnUninstallerStartMenuNameRequired()
        {
            return CgTranslationExtension._T("UninstallerShortCutName"
                ,
                "", true);
        }

        /// <summary>
        /// Posted to the UI thread. Each step sets the status label, its step title and text, and a
        /// bar value from its own range. Install uses 0–10, 11–70, 71–90 and 91–100. Uninstall uses
        /// 0–20, 21–95 and 96–100. Retrieving the click id resets the bar to 0.
        /// </summary>
        private void WebInstaller_OnInstallationProgressChanged(
            InstallationStep installationStep,
            int percentageProgress) {
            _currentContext.Post(d => {
                switch (installationStep) {
                    case InstallationStep.RetrievingClickId:
                        LblStatus.Content =
                            CgTranslationExtension.
                                _T("PreparingInstallation", "", true);
                        PbStatus.Value = 0;
                        StepTitle.Text = CgTranslationExtension
                            ._T("Step1Title", "", true)
                            .ToUpper();
                        StepContent.Text = CgTranslationExtension._T(
                            "Step1Content", "", true);
                        break;
                    case InstallationStep.UninstallingGen7: {
                        LblStatus.Content =
                            CgTranslationExtension.
                                _T("PreparingInstallation", "", true);
                        PbStatus.Value = CorrectProgressForStep(percentageProgress, 0, 10);
                        StepTitle.Text = CgTranslationExtension
                            ._T("Step1Title", "", true)
                            .ToUpper();
                        StepContent.Text = CgTranslationExtension._T(
                            "Step1Content", "", true);
                        break;
                    }
                    
                    case InstallationStep.Downloading: {
                        LblStatus.Content = CgTranslationExtension
                            ._T(
                                "Downloading"
                                , "", true);
                        PbStatus.Value = CorrectProgressForStep(percentageProgress
                            , 11, 70);
                        StepTitle.Text = CgTranslationExtension
                            ._T("Step2Title", "", true)
                            .ToUpper();
                        StepContent.Text = CgTranslationExtension._T(
                            "Step2Content", "", true);
                        break;
                    }
                    case InstallationStep.CopyingFiles: {
                        LblStatus.Content =
                            CgTranslationExtension.
                                _T("Copying", "", true);
                        PbStatus.Value = CorrectProgressForStep(percentageProgress
                            , 71, 90);
                        StepTitle.Text = CgTranslationExtension
                            ._T("Step3Title", "", true)
                            .ToUpper();
                        StepContent.Text = CgTranslationExtension._T(
                            "Step3Content", "", true);
                        break;
                    }
                    case InstallationStep.Installing: {
                        LblStatus.Content =
                            CgTranslationExtension
                                ._T("Installing", "", true);
                        PbStatus.Value = CorrectProgressForStep(percentageProgress
                            , 91, 100);
                        StepTitle.Text = CgTranslationExtension
                            ._T("Step4Title", "", true)
                            .ToUpper();
                        StepContent.Text = CgTranslationExtension._T(
                            "Step4Content", "", true);
                        break;
                    }
                    case InstallationStep.MetaUninstallation:
                        LblStatus.Content = CgTranslationExtension._T(
                            "MetaUninstallation"
                            , "", true);
                        PbStatus.Value = CorrectProgressForStep(percentageProgress, 0, 20);
                        StepTitle.Text = CgTranslationExtension
                            ._T("StepUninstallTitle", "", true)
                            .ToUpper();
                        StepContent.Text = CgTranslationExtension._T(
                            "StepUninstallContent", "", true);
                        break;
                    case InstallationStep.DeletingFiles:
                        LblStatus.Content =
                            CgTranslationExtension
                                ._T("DeletingFiles"
                                    , "", true);
                        PbStatus.Value = CorrectProgressForStep(percentageProgress, 21, 95);
                        StepTitle.Text = CgTranslationExtension
                            ._T("StepUninstallTitle", "", true)
                            .ToUpper();
                        StepContent.Text = CgTranslationExtension._T(
                            "StepUninstallContent", "", true);
                        break;
                    case InstallationStep.DeletingUninstallationEntry:
                        LblStatus.Content = CgTranslationExtension
                            ._T(
                                "DeletingUninstallationEntry"
                                ,
                                "", true);
                        PbStatus.Value = CorrectProgressForStep(percentageProgress, 96, 100);
                        StepTitle.Text = CgTranslationExtension
                            ._T("StepUninstallTitle", "", true)
                            .ToUpper();
                        StepContent.Text = CgTranslationExtension._T(
                            "StepUninstallContent", "", true);
                        break;
                }
            }, null);
        }

        /// <summary>
        /// Stores the completion source for the Accept and Decline buttons. It then loads the EULA
        /// for the current language, named "&lt;assembly&gt;.Resources.EULA.&lt;short product
        /// name&gt;.EULA_&lt;LANG&gt;.rtf", and swaps the progress grid for the terms grid.
        /// </summary>
        private void WebInstaller_OnShowTermsAndConditions(TaskCompletionSource<bool> termsAndConditionsResult) {
            _termsAndConditionsTask = termsAndConditionsResult;
            _currentContext.Post(d => {
                Assembly asm = GetType().Assembly;
                string filePath = "Resources.EULA." + ApplicationThemeManager.Current.ProductNameShort + ".EULA_" + _language.ToUpper() +
                                  ".rtf";
                try {
                    using (Stream stream = asm.GetManifestResourceStream(asm.GetName().Name + "." + filePath))
                    {
                        // A missing resource for the current language, or an exception while
                        // loading it, falls back to the EN file. If that is also missing, the
                        // terms grid is still shown with an empty text box.
                        if (stream != null)
                            RtfTermsAndConditions.Selection.Load(stream, DataFormats.Rtf);
                        else {
                            using (Stream fallbackStream = asm.GetManifestResourceStream(asm.GetName().Name +
                                                                                         ".Resources.EULA." +
                                                                                         ApplicationThemeManager.Current.ProductNameShort + ".EULA_EN.rtf"))
                            {
                                if (fallbackStream != null) 
                                    RtfTermsAndConditions.Selection.Load(fallbackStream, DataFormats.Rtf);
                            }
                        }
                    }
                } catch (Exception) {
                    using (Stream fallbackStream = asm.GetManifestResourceStream(asm.GetName().Name +
                                                                                 ".Resources.EULA." +
                                                                                 ApplicationThemeManager.Current.ProductNameShort + ".EULA_EN.rtf")) {
                        if (fallbackStream != null) 
                            RtfTermsAndConditions.Selection.Load(fallbackStream, DataFormats.Rtf);
                    }
                }

                GridProgress.Visibility = Visibility.Hidden;
                GridTermsAndConditions.Visibility = Visibility.Visible;
            }, null);
        }

        /// <summary>
        /// Shows a yes/no prompt on the UI thread. Yes completes the source with true, No with
        /// false. TrySetResult leaves an already completed source unchanged.
        /// </summary>
        private void WebInstaller_OnCloseRunningProcesses(
            TaskCompletionSource<bool> okResult) {
            _currentContext.Post(d => {
                okResult.TrySetResult(MessageBox.Show(string.Format(
                        CgTranslationExtension
                            ._T("VpnRunningAskClose", "", true)
                        , ApplicationThemeManager.Current.ProductName
                    )
                    , ApplicationThemeManager.Current.ProductName
                    , MessageBoxButton.YesNo
                    , MessageBoxImage.Question) == MessageBoxResult.Yes);
            }, null);
        }

        /// <summary>
        /// Null-conditional, so a click before any terms request only switches the grids.
        /// </summary>
        private void Btn_Accept_TermsAndConditions(object sender, RoutedEventArgs e) {
            _termsAndConditionsTask?.TrySetResult(true);

            GridProgress.Visibility = Visibility.Visible;
            GridTermsAndConditions.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Only completes the task. The terms grid stays visible, and what follows is up to the
        /// installer waiting on the result.
        /// </summary>
        private void Btn_Decline_TermsAndConditions(object sender, RoutedEventArgs e) {
            _termsAndConditionsTask?.TrySetResult(false);
        }

        /// <summary>
        /// Opens the clicked link in an external process. Marking the event handled stops the text
        /// box from navigating on its own.
        /// </summary>
        private void RtfTermsAndConditions_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void ThirdPartyLicenses_OnClick(object sender, RoutedEventArgs e)
        {
            new LicensesWindow().Show();
        }
    }
}
