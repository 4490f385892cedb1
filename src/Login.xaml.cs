using BCommon;
using MelvaVex.BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Window
    {
        /// <summary>
        /// True only while cbProfile_SelectionChanged copies a profile into the inputs, so the
        /// change handlers below leave the profile selection alone during that copy.
        /// </summary>
        private bool cbprofile_changing = false;
        /// <summary>
        /// Parsed ini contents. It stays an empty document when the file is missing or unreadable,
        /// and a successful online login rewrites its "urls", "Keycloak" and "https" keys and
        /// writes the whole document back.
        /// </summary>
        BsonDocument iniJson = new BsonDocument();

        /// <summary>
        /// Static mirror of the useKeyServer checkbox, kept current by its Checked/Unchecked
        /// handlers and read through IsUsingKeyServer.
        /// </summary>
        private static bool isUsingKeyServer = false;

        List<string> urls = new List<string>();

        /// <summary>
        /// Copied from the chkTabs checkbox each time the login button runs.
        /// </summary>
        internal static bool TABMODE = true;

        /// <summary>
        /// Permission thresholds. Most checks use &gt;=, so a higher level passes every check a
        /// lower one passes; for example level 512 passes the ANALYST and CLIENTANALYST checks but
        /// fails every ENGINEER_LEVEL check.
        /// </summary>
        internal static int VIEWER_LEVEL = 64;
        internal static int MARKETPLACEUSER_LEVEL = 96;
        internal static int ANALYST_LEVEL = 128;
        internal static int PRODUCER_LEVEL = 256;
        internal static int CLIENTANALYST_LEVEL = 512;
        internal static int ENGINEER_LEVEL = 1024;

        internal static int ADMIN_LEVEL = 65536;

        ContextMenu mnuResetURLs;

        /// <summary>
        /// One named set of connection inputs. Serialize and the BsonDocument constructor use the
        /// same keys, and ToString returns the name, which is what cbProfile and the manage list
        /// display.
        /// </summary>
        public class StoredProfile
        {
            public string name = "";
            public string url = "";
            public string company = "";
            public string user = "";
            public string port = "";
            public bool keycloak = false;
            public bool https = false;

            public StoredProfile()
            {

            }

            /// <summary>
            /// The five string keys must exist and hold strings, or the BsonDocument indexer or
            /// AsString throws. The two flags fall back to false when absent.
            /// </summary>
            public StoredProfile(BsonDocument doc)
            {
                this.name = doc["name"].AsString;
                this.url = doc["url"].AsString;
                this.company = doc["company"].AsString;
                this.user = doc["user"].AsString;
                this.port = doc["port"].AsString;
                this.https = doc.GetBooleanOrDefault("https", false);
                this.keycloak = doc.GetBooleanOrDefault("keycloak", false);
            }

            public override string ToString()
            {
                return name;
            }

            /// <summary>
            /// Writes all seven fields. Port stays a string, exactly as typed in txtPort.
            /// </summary>
            internal BsonDocument Serialize()
            {
                BsonDocument rw = new BsonDocument();
                rw["name"] = name;
                rw["url"] = url;
                rw["company"] = company;
                rw["user"] = user;
                rw["port"] = port;
                rw["keycloak"] = keycloak;
                rw["https"] = https;

                return rw;
            }
        }

        /// <summary>
        /// Static, so every Login instance, including ones created by LoginAgain, shares the same
        /// list until LoadStoredProfiles replaces it.
        /// </summary>
        private static List<StoredProfile> storedProfiles = new List<StoredProfile>();

        /// <summary>
        /// Layout factor used by the Scale helpers. btnOK_Click resets it to 0.8 or 1.0 from the
        /// "highresExplorer" setting, but the constructor scales this window with whatever value it
        /// holds at that moment.
        /// </summary>
        public static double SCALE = 0.8;

        public static bool isViewer;

        /// <summary>
        /// Guards LoginAgain so only one re-login dialog can be open at a time.
        /// </summary>
        public static bool loggingIn = false;

        private string inifile;

        /// <summary>
        /// Reply of the last online login. It is cleared at the start of each attempt and stays
        /// null offline, which also skips the version checks after MainWindow is created.
        /// </summary>
        private static BsonDocument loginInfo = null;

        public static bool usingComplexLogin = false;

        public static int securityLevel;

        /// <summary>
        /// Set after a failed login so that releasing Enter in KeyUpCheck does not retry at once.
        /// Any other key clears it.
        /// </summary>
        bool failed = false;

        public static bool cancelled = false;

        internal static string Connection;

        private static SolidColorBrush darkGrayBrush = new SolidColorBrush();
        /// <summary>
        /// Set by the Offline button or by a startup file. When true, btnOK_Click skips the server
        /// login and opens the file viewer. Nothing in this class sets it back to false.
        /// </summary>
        public static bool offLine = false;

        public static String acquired_lorritor_engine_url = "";

        public static bool IsAdmin()
        {
            return securityLevel >= Login.ADMIN_LEVEL;
        }

        /// <summary>
        /// True for any level under 96, such as the viewer level 64.
        /// </summary>
        public static bool IsBasicUser()
        {
            return securityLevel < MARKETPLACEUSER_LEVEL;
        }

        /// <summary>
        /// Also true for any level while UISystem.isWorkbookProject is set.
        /// </summary>
        public static bool IsBasicUserOrWorkbookProject()
        {
            return securityLevel < MARKETPLACEUSER_LEVEL || UISystem.isWorkbookProject;
        }


        public static bool AllowsReportImport()
        {
            return securityLevel >= ANALYST_LEVEL;
        }

        public static bool AllowsTools()
        {
            return securityLevel >= ANALYST_LEVEL;
        }

        public static bool AllowsCompoundResultset()
        {
            return (securityLevel >= ENGINEER_LEVEL);
        }

        public static bool AllowsWorkbook()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsProjectExplorer()
        {
            return (securityLevel >= MARKETPLACEUSER_LEVEL);
        }

        public static bool AllowsAnalytics()
        {
            return (securityLevel >= MARKETPLACEUSER_LEVEL);
        }

        public static bool AllowsModelling()
        {
            return (securityLevel >= ANALYST_LEVEL);
        }

        public static bool AllowsEngineering()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsScriptEditor()
        {
            return securityLevel >= ANALYST_LEVEL;
        }

        public static bool AllowsDetailsAndAudit()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsAnalyzeField()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsAdvancedAuditOptions()
        {
            return securityLevel >= ADMIN_LEVEL;
        }

        public static bool AllowsCreateProject()
        {
            return (securityLevel >= ENGINEER_LEVEL);
        }

        /// <summary>
        /// Uses a strict comparison, so exactly 96 returns false while 128 returns true.
        /// </summary>
        public static bool AllowsOpenRecent()
        {
            return (securityLevel > MARKETPLACEUSER_LEVEL);
        }

        public static bool AllowsTableOrdering()
        {
            return (securityLevel >= CLIENTANALYST_LEVEL);
        }

        public static bool AllowsShowHideTables()
        {
            return (securityLevel >= ENGINEER_LEVEL);
        }

        public static bool AllowsProjectLocking()
        {
            return (securityLevel >= ENGINEER_LEVEL);
        }

        public static bool AllowsShowHideFields()
        {
            return (securityLevel >= CLIENTANALYST_LEVEL);
        }

        public static bool AllowsQuickLoad()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsCreatePackage()
        {
            return (securityLevel >= ENGINEER_LEVEL);
        }

        public static bool AllowsProjectManage()
        {
            return securityLevel >= ADMIN_LEVEL;
        }

        public static bool AllowsEngineeringMenu()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsTableEngineering()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsDetachTable()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsAutoDashboard()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsProtect()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsEdit()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsDeleteObject()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsRenameObject()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsImportList()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsAdvancedContextMenu()
        {
            return securityLevel >= CLIENTANALYST_LEVEL;
        }

        public static bool AllowsCampaigns()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsAutoTest()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsAutoEngineering()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsCreatKeyTable()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsMakeContinuousKey()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsDatasetEditing()
        {
            return securityLevel >= MARKETPLACEUSER_LEVEL;
        }

        public static bool AllowsDatasetCollection()
        {
            return securityLevel >= MARKETPLACEUSER_LEVEL;
        }

        /// <summary>
        /// Equality, not a threshold: true only at exactly 96, and false for 128 and above.
        /// </summary>
        public static bool IsMarketplaceUser()
        {
            return securityLevel == MARKETPLACEUSER_LEVEL;
        }

        public static bool AllowsDataSetSaveAsField()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsTemplateEditing()
        {
            return securityLevel >= MARKETPLACEUSER_LEVEL;
        }

        public static bool AllowsTemplateCreate()
        {
            return securityLevel >= MARKETPLACEUSER_LEVEL;
        }

        public static bool AllowsReportEditing()
        {
            return securityLevel >= MARKETPLACEUSER_LEVEL;
        }

        public static bool AllowsReportSharing()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsViewLogs()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsAnalyticsExtentions()
        {
            return securityLevel >= ANALYST_LEVEL;
        }

        public static bool AllowsAnalyticsFormatters()
        {
            return securityLevel >= ANALYST_LEVEL;
        }

        public static bool AllowsInjectPackageWizard()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsExportIntoWorkbook()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsExportToTable()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowCreateStandardized()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowManageStandardized()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowNonLocalPush()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }

        public static bool AllowsGlobalPull()
        {
            return securityLevel >= ENGINEER_LEVEL;
        }


        /////////////////////
        /// EXPORT OPTIONS
        /// /////////////////////
        public class Export
        {
            public Boolean tabDelimited { get; set; }
            public Boolean exportHeaders { get; set; }
            public Boolean urns { get; set; }
            public Boolean quotedStringExport { get; set; }
            public Boolean createImportScript { get; set; }
        }

        internal static bool IsUsingKeyServer()
        {
           return isUsingKeyServer;
        }

        /// <summary>
        /// Applies the inverse of SCALE so the box shows at natural size inside a scaled parent.
        /// For example, 0.8 gives 1.25, and 0.8 × 1.25 = 1.
        /// </summary>
        internal static void UnScale(RichTextBox txtDescription)
        {
            if (SCALE != 1 && txtDescription != null)
            {
                txtDescription.LayoutTransform = new ScaleTransform(1 / SCALE, 1 / SCALE);
            }
        }

        /// <summary>
        /// Scales the grid contents and multiplies the window's minimum and current sizes by the
        /// same factor. For example, a 500-wide window becomes 400 at 0.8. Each call multiplies
        /// again, so call it once per window.
        /// </summary>
        public static void Scale(Window x, Grid g)
        {
            var s = Login.SCALE;
            if (SCALE != 1 && g != null && x != null)
            {
                g.LayoutTransform = new ScaleTransform(s, s);
                x.MinWidth = x.MinWidth * s;
                x.MinHeight = x.MinHeight * s;
                x.Width = x.Width * s;
                x.Height = x.Height * s;
            }
        }

        /// <summary>
        /// Shrinks a single menu item by SCALE. It does nothing when SCALE is 1 or the item is
        /// null.
        /// </summary>
        internal static void Scale(MenuItem cm)
        {
            if (SCALE != 1 && cm != null)
            {
                cm.LayoutTransform = new ScaleTransform(SCALE, SCALE);
            }
        }
        /// <summary>
        /// Same scaling for whole context menus, used for the URL and profile menus built in this
        /// class.
        /// </summary>
        internal static void Scale(ContextMenu cm)
        {
            if (SCALE != 1 && cm != null)
            {
                cm.LayoutTransform = new ScaleTransform(SCALE, SCALE);
            }
        }

        /// <summary>
        /// Copies the chosen profile into the inputs. Setting SelectedItem only works when the URL
        /// is already in cbURL's items, so otherwise the editable Text is set directly. Exceptions
        /// are swallowed, and the flag is cleared after the catch in either case.
        /// </summary>
        private void cbProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cbprofile_changing = true;
            try {
                var sp = cbProfile.SelectedItem as StoredProfile;
                if (sp != null) {
                    txtCompany.Text = sp.company;
                    txtName.Text = sp.user;
                    txtPort.Text = sp.port.ToString();
                    cbURL.SelectedItem = sp.url;
                    useKeyServer.IsChecked = sp.keycloak;
                    useHTTPS.IsChecked = sp.https;
                    if (cbURL.SelectedItem == null || cbURL.SelectedItem.ToString() != sp.url)
                    {
                        cbURL.Text = sp.url;
                    }
                }
            } catch
            {

            }
            cbprofile_changing = false;
        }

        /// <summary>
        /// Returns the first profile whose six connection values exactly match the current inputs
        /// (case-sensitive, untrimmed), ignoring its name. A null result makes btnOK_Click offer to
        /// save a new profile.
        /// </summary>
        private StoredProfile FindStoredProfile()
        {
            foreach (var sp in storedProfiles)
            {
                if (  true
                    && txtCompany.Text == sp.company
                    && txtName.Text == sp.user
                    && txtPort.Text == sp.port
                    && cbURL.Text == sp.url
                    && useKeyServer.IsChecked.Value == sp.keycloak
                    && useHTTPS.IsChecked.Value == sp.https
                    )
                {
                    return sp;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes only the first profile with that name and returns at once, so the list is never
        /// changed while being enumerated. It neither saves the file nor refreshes cbProfile.
        /// </summary>
        private void DeleteExistingProfile(string nm)
        {
            foreach (var sp in storedProfiles)
            {
                if (sp.name == nm)
                {
                    storedProfiles.Remove(sp);
                    return;
                }
            }
        }

        public Login()
        {
            try
            {
                System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            }
            catch
            {
            }

            // Registered before InitializeComponent, so the rest of the setup and any handlers
            // that XAML loading triggers run with this window already current.
            UserProfile.current = this;
            InitializeComponent();
            UISystem.Style(this);

            DataGridStringToImageConverter.MakeDataGridStringToImageConverter();

            this.lblVersion.Content = "Version " + UserProfile.versionNo;
            Topmost = true;

            // Right-click menu on the URL box. Both actions change only the combo items and, for a
            // reset, the ini file.
            mnuResetURLs = new ContextMenu();
            mnuResetURLs.Items.Add(MenuHelper.CreateMenu("Remove Item", new RoutedEventHandler(this.RemoveURL)));
            mnuResetURLs.Items.Add(MenuHelper.CreateMenu("Reset List", new RoutedEventHandler(this.ResetUrlList)));
            cbURL.ContextMenu = mnuResetURLs;
            Scale(mnuResetURLs);

            LoadINIJSON();

            // URLs from the ini. An empty or missing "urls" entry leaves only the local address.
            urls = BMongoTools.BsonStringArrayToList(iniJson, "urls");
            if (urls.Count == 0)
            {
                urls.Add("127.0.0.1");
            }

            foreach (var s in urls)
            {
                cbURL.Items.Add(s);
            }

            this.useKeyServer.IsChecked = iniJson.GetBooleanOrFalse("Keycloak");
            this.useHTTPS.IsChecked = iniJson.GetBooleanOrFalse("https");

            // Runs after the ini flags are applied and before the saved credentials are filled in.
            Scale(this, gmain);

            // When saved credentials exist, the window fills company, user, port and URL from them
            // and moves focus to the password. Any failure to fetch the stored secret leaves the
            // password empty.
            if (UserProfile.activeCredentials.ReadCredentials())
            {
                this.txtCompany.Text = UserProfile.activeCredentials.company;
                this.txtName.Text = UserProfile.activeCredentials.username;
                this.txtPort.Text = UserProfile.activeCredentials.port.ToString() ?? "";
                this.cbURL.Text = UserProfile.activeCredentials.url;

                this.txtPassword.Focus();

                try
                {
                    this.txtPassword.Password = App.GetSecretPassord();
                }
                catch
                {
                }
            }
            else
            {
                this.txtName.Focus();
            }

            // Shows the URL text that is current after the credentials, if any, were applied.
            displayedURN.Content = this.cbURL.Text;

            this.Closing += new System.ComponentModel.CancelEventHandler(FormClosing);

            ABase.dispatcher = this.Dispatcher;     //Take the main dispatcher in here and send it off to ABase.

            this.Title = BTools.APPNAME + " v" + UserProfile.versionNo;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // LoadStoredProfiles only sets ItemsSource when the file exists, so it is set again
            // here for the no-file case.
            LoadStoredProfiles();

            cbProfile.ItemsSource = storedProfiles;

            this.chkHD.IsChecked = BTools.LoadFromUserSectionAsBoolean("highresExplorer", false);

            // With a startup file, the Loaded handler signs in offline on its own and opens that
            // file.
            if (App.startUpFilename != null)
            {
                Loaded += Login_Loaded;
            }
        }

        /// <summary>
        /// Expects a document of the form {"profiles":[...]}. The list is replaced before parsing,
        /// so a malformed entry stops the loop, and the swallowed exception leaves only the entries
        /// read before it.
        /// </summary>
        void LoadStoredProfiles()
        {
            var fname = BTools.GetHomeFolder() + "djprofiles.json";
            try
            {
                if (File.Exists(fname))
                {
                    storedProfiles = new List<StoredProfile>();
                    var data = File.ReadAllText(fname);
                    var doc = BMongoTools.Serialize(data);
                    if (doc != null)
                    {
                        foreach (BsonDocument item in doc["profiles"].AsBsonArray)
                        {
                            storedProfiles.Add(new StoredProfile(item));
                        }
                    }


                    cbProfile.ItemsSource = storedProfiles;
                    cbProfile.Items.Refresh();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes only when the list is non-empty, so deleting the last profile by name does not
        /// empty the file. DeleteSavedProfiles deletes the file directly instead.
        /// </summary>
        void SaveStoredProfiles()
        {
            var fname = BTools.GetHomeFolder() + "djprofiles.json";
            try
            {
                if (storedProfiles.Count > 0)
                {
                    BsonDocument doc = new BsonDocument();
                    BsonArray ba = new BsonArray();

                    foreach (StoredProfile item in storedProfiles)
                    {
                        ba.Add(item.Serialize());
                    }
                    doc["profiles"] = ba;
                    var data = doc.ToString();
                    File.WriteAllText(fname, data);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs only when a startup file was given. If the file exists, it hides this window and
        /// runs the OK path in offline mode.
        /// </summary>
        private void Login_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.startUpFilename != null && File.Exists(App.startUpFilename)){
                Login.offLine = true;
                this.Visibility = Visibility.Hidden;
                btnOK_Click(sender, e);
            }
        }

        /// <summary>
        /// Resets the combo to the single local address and deletes the ini file. The in-memory
        /// urls list and iniJson keep their entries, so the next successful login writes them back.
        /// </summary>
        private void ResetUrlList(object sender, RoutedEventArgs e)
        {
            cbURL.Items.Clear();
            cbURL.Items.Add("127.0.0.1");
            cbURL.SelectedIndex = 0;
            DeleteInitJSON();
        }

        /// <summary>
        /// Removes the entry from the combo only. The urls list and the ini file are unchanged.
        /// </summary>
        private void RemoveURL(object sender, RoutedEventArgs e)
        {
            if (cbURL.SelectedItem != null)
            {
                cbURL.Items.Remove(cbURL.SelectedItem);
            }
        }

        /// <summary>
        /// Reopens whichever dialog type was used for the last successful login, based on
        /// wasNotSimple. loggingIn is cleared in finally even if the dialog throws, and the active
        /// project is reopened after the dialog closes whatever its outcome.
        /// </summary>
        internal static void LoginAgain()
        {
            if (!Login.loggingIn)
            {
                Login.loggingIn = true;
                try
                {
                    if (Login.wasNotSimple)
                    {
                        var lg = new Login();
                        lg.Owner = MainWindow.main;
                        lg.ShowDialog();
                    }
                    else
                    {
                        var lg = new LoginSimple();
                        lg.Owner = MainWindow.main;
                        lg.ShowDialog();
                    }
                }
                finally
                {
                    Login.loggingIn = false;
                }
                API.OpenProject(UISystem.activeproject, (ABase _call) =>
                {
                    AOpenProject call = _call as AOpenProject;
                    call.Succeeded();
                });
            }
        }

        /// <summary>
        /// Builds the ini path from HOME on Unix and macOS, or from HOMEDRIVE plus HOMEPATH
        /// otherwise. inifile is assigned before the read, so a missing file still leaves a path
        /// that btnOK_Click can write to.
        /// </summary>
        void LoadINIJSON()
        {
            try
            {
                var path = (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                ? Environment.GetEnvironmentVariable("HOME")
                : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

                this.inifile = path + Path.DirectorySeparatorChar + "melvavex.ini";
                var data = File.ReadAllText(this.inifile);
                iniJson = BMongoTools.Serialize(data);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes the same path as LoadINIJSON and deletes the file. Errors are ignored.
        /// </summary>
        void DeleteInitJSON()
        {
            try
            {
                var path = (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                ? Environment.GetEnvironmentVariable("HOME")
                : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

                this.inifile = path + Path.DirectorySeparatorChar + "melvavex.ini";
                File.Delete(this.inifile);
            }
            catch
            {
            }

        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
        }

        internal static int GetPort()
        {
            return UserProfile.port;
        }

        internal static string GetURL()
        {
            return UserProfile.url;
        }

        /// <summary>
        /// Marks this as a full login, saves profiles, and offers to store the inputs as a new
        /// profile when none matches (online only). It then disables OK, shows a wait cursor and
        /// runs the login on the UI dispatcher after a 500 ms pause on a pool thread.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            usingComplexLogin = true;
            Login.wasNotSimple = true;

            SaveStoredProfiles();

            if (FindStoredProfile() == null && offLine == false)
            {
                // Topmost is lowered around the prompt so the dialog can show above this window,
                // then restored.
                Topmost = false;
                var txt = BTools.GetFromDialog("Store as Profile?");
                Topmost = true;

                if (txt != null && txt != "")
                {
                    // Reusing an existing name replaces that profile rather than adding a
                    // duplicate.
                    DeleteExistingProfile(txt);
                    StoredProfile sp = new StoredProfile();
                    sp.name = txt;
                    sp.company = txtCompany.Text;
                    sp.user = txtName.Text ;
                    sp.port = txtPort.Text;
                    sp.url = cbURL.Text;
                    sp.keycloak = useKeyServer.IsChecked.Value;
                    sp.https = useHTTPS.IsChecked.Value;
                    storedProfiles.Add(sp);
                    cbProfile.ItemsSource = storedProfiles;
                    cbProfile.SelectedItem = sp;
                    SaveStoredProfiles();
                }
            }

            Mouse.OverrideCursor = Cursors.Wait;
            this.btnOK.IsEnabled = false;

            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(500);

                // All control access goes back through the dispatcher, because the controls belong
                // to the UI thread and the outer task runs on a pool thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        this.btnOK.IsEnabled = false;

                        loginInfo = null;   //make sure we don't use the last one.

                        // Updated here, before MainWindow is created, so the main window and later
                        // windows use the chosen scale.
                        Login.SCALE = BTools.LoadFromUserSectionAsBoolean("highresExplorer", false) ? 0.8 : 1.0;

                        UserProfile.url = cbURL.Text;
                        // A non-numeric port makes Convert.ToInt32 throw. The outer catch swallows
                        // it, then the cursor and button are restored, so the click simply does
                        // nothing.
                        UserProfile.port = Convert.ToInt32(txtPort.Text);
                        UserProfile.profile = cbProfile.Text;
                        UserProfile.userName = txtName.Text.Trim();
                        UserProfile.companyName = txtCompany.Text.Trim();
                        UserProfile.isUsingHTTPS = useHTTPS.IsChecked.Value;

                        var pass = txtPassword.Password.Trim();

                        if (!offLine)
                        {
                            // A null reply is treated as failure. The return leaves the lambda
                            // early, so the cursor and button are restored here rather than at the
                            // end.
                            loginInfo = API.SystemLogin(UserProfile.companyName, UserProfile.userName, pass);

                            if (loginInfo == null)
                            {
                                Mouse.OverrideCursor = null;
                                this.btnOK.IsEnabled = true;
                                MessageDialog.Show("", "Login Failed");
                                this.txtName.Focus();
                                failed = true;
                                return;
                            }

                            securityLevel = loginInfo.GetAsInt("level");

                            UserProfile.utid = ((BsonValue)loginInfo)["utid"].AsString;
                            UserProfile.discoveryURL = BMongoTools.GetStringOrDefault(loginInfo, "lorritor_discovery_url","");
                            // A "test_discovery.url" file in the home folder overrides the
                            // discovery URL sent by the server, after trimming.
                            if (File.Exists(BTools.GetHomeFolder() + "test_discovery.url")) {
                                UserProfile.discoveryURL = File.ReadAllText(BTools.GetHomeFolder() + "test_discovery.url").Trim();
                            }
                            SystemMetadata.Init();

                            // Asynchronous. The paths are filled whenever its reply arrives,
                            // possibly after this window has closed.
                            StorePath();

                            //Store the iniJSON
                            if (!urls.Contains(UserProfile.url))
                            {
                                // The URL is added only when new, but the ini file is rewritten on
                                // every successful online login so the two flags stay current.
                                urls.Add(UserProfile.url);
                                if (iniJson.Contains("urls"))
                                {
                                    iniJson.Remove("urls");
                                }
                                iniJson["urls"] = BMongoTools.ArrayToBSonArray(urls);
                            }
                            iniJson["Keycloak"] = this.useKeyServer.IsChecked.Value;
                            iniJson["https"] = this.useHTTPS.IsChecked.Value;
                            File.WriteAllText(this.inifile, iniJson.ToString());

                            try
                            {
                                // A change of company or user clears the remembered project, so
                                // another account does not reopen the previous account's project.
                                // Failures while writing credentials are ignored and do not stop
                                // the login.
                                if(UserProfile.activeCredentials.company != txtCompany.Text || UserProfile.activeCredentials.username != txtName.Text)
                                {
                                    UserProfile.activeCredentials.project = ""; //reset when user changes
                                }

                                UserProfile.activeCredentials.company = this.txtCompany.Text;
                                UserProfile.activeCredentials.username = this.txtName.Text;
                                UserProfile.activeCredentials.port = int.Parse(this.txtPort.Text);
                                UserProfile.activeCredentials.url = cbURL.Text;

                                UserProfile.activeCredentials.WriteCredentials();

                            }
                            catch
                            {
                            }
                        }

                        TABMODE = chkTabs.IsChecked.Value;

                        MainWindow mw = null;
                        // MainWindow is created only on the first login. A re-login through
                        // LoginAgain finds MainWindow.main already set and just closes. Offline,
                        // the main window is shown but kept hidden.
                        if (MainWindow.main == null) {
                            this.Visibility = Visibility.Hidden;
                            mw = new MainWindow();
                            if (offLine == false)
                            {
                                mw.Show();
                            }
                            else
                            {
                                mw.Visibility = Visibility.Hidden;
                                mw.Show();
                            }
                            
                            if (loginInfo != null) {
                                // The version numbers from ASystemLogin are compared here. Below
                                // the minimum, the user gets an error and the application shuts
                                // down; below the feature version, the user only gets a warning.
                                if (ASystemLogin.ThisMinVersion < ASystemLogin.minVersion) {
                                    BTools.WaitForRenderedThenDone();
                                    MessageDialog.Show("Feature Restriction", "This Application Must Be Updated", button: MessageBoxButton.OK, image: MessageBoxImage.Error);
                                    Application.Current.Shutdown();
                                }
                                if (ASystemLogin.ThisFeatureVersion < ASystemLogin.featureVersion) {
                                    BTools.WaitForRenderedThenDone();
                                    MessageDialog.Show("Feature Limitations", "Please Update This Application To Access All Features");
                                }
                           } 
                        }

                        cancelled = false;
                        // Closed before the offline viewer opens, so the viewer window is the one
                        // that remains visible.
                        this.Close();
                        if (offLine)
                        {
                            var wv = new WorkbookViewer();
                            wv.SetOffline();
                            var w = new OnlyWindow(wv);
                            w.Show();
                            wv.LoadFile(App.startUpFilename);
                        }
                    }
                    catch
                    {
                    }
                    Mouse.OverrideCursor = null;
                    this.btnOK.IsEnabled = true;
                }));

            });
        }

        internal static string GetUserName()
        {
            return UserProfile.userName;
        }

        /// <summary>
        /// Queries the server's path and data path. A failed call or an empty path leaves the
        /// earlier UserProfile values in place.
        /// </summary>
        void StorePath()
        {
            API.GetPath((ABase _call) =>
            {
                AGetPath call = _call as AGetPath;
                if(call.Succeeded())
                {
                    if (call.path != "")
                    {
                        UserProfile.path = call.path;
                        UserProfile.datapath = call.datapath;
                    }
                }

            });
        }

        /// <summary>
        /// True enables the main inputs and restores the normal title. False disables them and
        /// shows "BUSY..." as the title.
        /// </summary>
        void BusyOut(bool v)
        {
            btnOK.IsEnabled = v;
            txtName.IsEnabled = v;
            txtPassword.IsEnabled = v;
            txtPort.IsEnabled = v;
            cbURL.IsEnabled = v;
            if (!v)
            {
                Title = "BUSY...";
            }
            else
            {
                Title = BTools.APPNAME + " Login";
            }
        }

        /// <summary>
        /// Enter starts the login unless the previous attempt failed. Any other key clears that
        /// failure flag, so the next Enter tries again.
        /// </summary>
        private void KeyUpCheck(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                this.failed = false;
                return;
            }
            e.Handled = true;
            if (!this.failed)
            {
                this.btnOK_Click(sender, e);
            }
        }

        /// <summary>
        /// Set by btnOK_Click. LoginAgain uses it to choose this window over LoginSimple.
        /// </summary>
        static bool wasNotSimple = false;

        private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes the window to its content whenever its size changes.
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        private void close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            this.Close();
        }

        private void close_MouseEnter(object sender, MouseEventArgs e)
        {
            this.close.Background = darkGrayBrush;
        }

        private void close_MouseLeave(object sender, MouseEventArgs e)
        {
            this.close.Background = this.Background;
        }

        /// <summary>
        /// Same path as OK, but with no server login. offLine stays true afterwards.
        /// </summary>
        private void btnOffline_Click(object sender, RoutedEventArgs e)
        {
            offLine = true;
            this.btnOK_Click(sender, e);
        }

        /// <summary>
        /// Any manual change to the inputs clears the profile selection, because the fields no
        /// longer match it. This handler also mirrors the checkbox into isUsingKeyServer.
        /// </summary>
        private void useKeyServer_Checked(object sender, RoutedEventArgs e)
        {
            if (!cbprofile_changing) {
                cbProfile.SelectedIndex = -1;
            }
            Login.isUsingKeyServer = true;
        }

        private void useKeyServer_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!cbprofile_changing) {
                cbProfile.SelectedIndex = -1;
            }
            Login.isUsingKeyServer = false;
        }
        /// <summary>
        /// Clears the profile selection when HTTPS is turned on by hand, but not while a profile is
        /// being applied.
        /// </summary>
        private void https_Checked(object sender, RoutedEventArgs e)
        {
            if (!cbprofile_changing) {
                cbProfile.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Same rule as https_Checked, for the box being cleared.
        /// </summary>
        private void https__Unchecked(object sender, RoutedEventArgs e)
        {
            if (!cbprofile_changing) {
                cbProfile.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Also shows the selected URL in displayedURN. When no list item is selected, for example
        /// when a URL was typed, the label is empty.
        /// </summary>
        private void cbURL_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!cbprofile_changing) {
                cbProfile.SelectedIndex = -1;
            }
            if (cbURL.SelectedItem != null)
            {
                this.displayedURN.Content = cbURL.SelectedItem.ToString();
            }
            else
            {
                this.displayedURN.Content = "";
            }
        }

        /// <summary>
        /// Editing the port by hand drops the profile selection, since the inputs no longer match
        /// it.
        /// </summary>
        private void txtPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!cbprofile_changing) {
                cbProfile.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Editing the user name by hand drops the profile selection, unless a profile is being
        /// applied.
        /// </summary>
        private void txtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!cbprofile_changing) {
                cbProfile.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Editing the company by hand drops the profile selection, unless a profile is being
        /// applied.
        /// </summary>
        private void txtCompany_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!cbprofile_changing)
            {
                cbProfile.SelectedIndex = -1;
            }
        }

        ContextMenu cmClearProfile;
        /// <summary>
        /// Builds the menu lazily on the first right-click while profiles exist. Once built, it
        /// opens on every right-click, even after the list is emptied.
        /// </summary>
        private void cbProfile_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            {
                if (this.cbProfile.Items.Count > 0 && cmClearProfile == null)
                {
                    cmClearProfile = new ContextMenu();
                    cmClearProfile.Items.Add(MenuHelper.CreateMenu("Clear Profile List", new RoutedEventHandler(this.DeleteSavedProfiles)));
                    Scale(cmClearProfile);
                }
                if (cmClearProfile != null)
                {
                    cmClearProfile.PlacementTarget = sender as UIElement;
                    cmClearProfile.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// ItemsSource is detached before Items.Clear because WPF throws when Items is changed
        /// while a source is bound.
        /// </summary>
        private void DeleteSavedProfiles(object sender, RoutedEventArgs e)
        {
            File.Delete(BTools.GetHomeFolder()+ "djprofiles.json");
            storedProfiles.Clear();
            this.cbProfile.ItemsSource = null;
            this.cbProfile.Items.Clear();
        }

        // The version of the first GetVersion reply; the title asks for it at each activation.
        private static string fullVersion = null;

        /// <summary>
        /// Returns the cached value once a reply has succeeded. Until then, including when offline
        /// or on failure, it returns the plain versionNo and asks the server again on the next
        /// call. For example, versionNo "3.2" with build "118" gives "3.2.118". The request runs
        /// synchronously on the calling thread.
        /// </summary>
        internal static string GetFullVersion()
        {
            if (fullVersion != null) return fullVersion;
            var vb = UserProfile.versionNo;

            try
            {
                if (Login.offLine == false) {
                    var aRawX = new ARaw(new BsonDocument("method", "GetVersion"));
                    aRawX.Execute();

                    if (aRawX.Succeeded() && aRawX.response != null)
                    {

                        var build = BMongoTools.GetString(aRawX.response, "build");
                        if (build != "")
                        {
                            vb += "." + build;
                        }
                        fullVersion = vb;
                    }
                }
            }
            catch
            {
            }
            return vb;
        }

        private void lblManageProfiles_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Removes the ticked names from the in-memory list only. The file is rewritten at the
            // next OK click, and only if some profiles remain.
            var t = PopupCheckList.SelectFromProfileList(storedProfiles.Select(o=>o.ToString()).ToList(), this);
            if (t != null && t.Count > 0)
            {
                foreach (string s in t)
                {
                    DeleteExistingProfile(s);
                }
            }
        }

        private void chkHD_Change(object sender, RoutedEventArgs e)
        {
            // The null check covers the handler firing while XAML loads, before chkHD is assigned.
            // The saved setting changes SCALE at the next login click.
            if(this.chkHD != null)
            {
                BTools.SaveToUserSection("highresExplorer", this.chkHD.IsChecked.Value);
            }
        }
    }
}
