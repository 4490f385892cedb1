using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Test stand-ins: the classes below are WPF windows or touch WPF types in the program, so BSCon
// is compiled here against these, which hold only the statics it reads. Not product code.

namespace BCommon
{
    static class BTools
    {
        public static string GetHomeFolder()
        {
            return Environment.GetEnvironmentVariable("HOME") + Path.DirectorySeparatorChar;
        }

        public static string AsB64String(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }
    }
}

namespace MelvaVex
{
    class LoginSimple
    {
        internal static List<string> Lines = new List<string>();
        public static string logInError = "";

        public static void Log(string text)
        {
            Lines.Add(text);
        }
    }

    static class UserProfile
    {
        public static string discoveryURL;
        public static string companyName;
    }

    static class UISystem
    {
        public static string activeproject;
    }
}
