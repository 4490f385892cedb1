using MongoDB.Bson;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for App.xaml: the application starts the Login window (StartupUri), which
    /// signs in and creates MainWindow.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>The file the program was started with (its first argument), or null.</summary>
        public static string startUpFilename = null;

        public static bool DARKMODE = false;

        public static Brush labelNormalBackground = Brushes.Transparent;

        private static bool experimentalFeatures = false;

        public static bool ExperimentalFeatures()
        {
            return experimentalFeatures;
        }

        /// <summary>
        /// Reads the password back from the credentials file that Credentials writes in the home
        /// folder. Throws when the file or its "password" key is missing; Login then leaves the
        /// field empty.
        /// </summary>
        public static string GetSecretPassord()
        {
            var content = File.ReadAllText(global::BCommon.BTools.GetHomeFolder() + "djcred.json");
            return BsonDocument.Parse(content)["password"].AsString;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                startUpFilename = e.Args[0];
            }
            base.OnStartup(e);
        }
    }
}
