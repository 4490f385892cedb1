using System;
using System.Reflection;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Who is signed in and where the server is: filled in by Login and ASystemLogin, read by the
    /// comms and the requests.
    /// </summary>
    public static class UserProfile
    {
        public static Credentials activeCredentials = new Credentials();

        /// <summary>
        /// The sign-in window, owner of the message dialogs until the main window opens.
        /// </summary>
        public static Window current;

        public static string versionNo = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);

        public static string url;
        public static int port;
        public static string profile;
        public static string userName;
        public static string companyName;
        public static bool isUsingHTTPS;
        public static bool isOKTA;

        public static string authToken = "";
        public static string utid = "";
        public static string OKTAToken;
        public static int tokenExpirySeconds;
        public static DateTime lastTokenAcquisition;
        public static string realmRole;

        public static string discoveryURL;
        public static string connectingString;
        public static string defaultProject;
        public static string defaultPaletteId;

        public static string path;
        public static string datapath;
    }
}
