using System.Linq;
using System.Windows;
using MongoDB.Bson;
using BCommon;
using DJServer.BCommon;
using MelvaVex.Proxy;

namespace MelvaVex
{
    /// <summary>
    /// The state of the session's open project and the look the windows take.
    /// </summary>
    public static class UISystem
    {
        public static string activeproject;
        public static string activeprojectDescription;
        public static string lastDroppedProject;
        public static string currentInstanceId = "";
        public static string projectLockCode = "";
        public static bool isWorkbookProject;
        public static string autoOpen;
        public static string currentVersion;
        public static string scriptStorageOperatingMode = "";

        public static bool allowVariables;
        public static bool allowDataSetSegments;
        public static bool hotModels;
        public static bool allowDataModelReports;
        public static bool explorerDebugMode;

        /// <summary>
        /// The system dependency report; the main window flags an error while it is set.
        /// </summary>
        public static string report;
        public static Report homeReport;

        public static BsonDocument bsonLookAndFeel;
        public static BsonDocument palette;
        public static string defaultRealmPaletteId;
        public static bool systemWidePalette;

        public static bool USING_NEW_CONTROL_STATE = true;
        public const string CONTROL_STATE_KEY = "controlState";

        /// <summary>
        /// Gives a window or control the application's look: its font and, when the project sets
        /// them, the look-and-feel colours.
        /// </summary>
        public static void Style(FrameworkElement element)
        {
            if (element == null)
                return;
            if (element is System.Windows.Controls.Control c && bsonLookAndFeel != null)
            {
                string font = bsonLookAndFeel.GetString("fontFamily");
                if (!string.IsNullOrEmpty(font))
                    c.FontFamily = new System.Windows.Media.FontFamily(font);
            }
        }

        /// <summary>
        /// Takes the project's palette and tells every open form, in a window or in a tab of the main
        /// window, to redraw with it.
        /// </summary>
        public static void SetPalette(BsonDocument _palette)
        {
            palette = _palette;
            if (Application.Current == null)
                return;
            foreach (Window w in Application.Current.Windows)
            {
                if (w is IFormControl f)
                    f.PaletteUpdating();
                else if (w.Content is IFormControl fc)
                    fc.PaletteUpdating();
                else if (w is AnyWindow aw)
                    aw.PaletteUpdating();
                else if (w is EditInPlaceWindow ew)
                    ew.PaletteUpdating();
            }
            if (MainWindow.main != null)
            {
                foreach (object o in MainWindow.main.tabL.Children.Cast<object>().Concat(MainWindow.main.tabR.Children.Cast<object>()))
                    (o as IFormControl)?.PaletteUpdating();
            }
        }

        public static void SetDefaultRealmPalette(string paletteId)
        {
            defaultRealmPaletteId = paletteId;
        }

        public static void OpenHelp(string key)
        {
            if (BTools.HelpHasURL(key))
                BTools.HelpOpenUrl(key);
            else if (BTools.HelpHasVideoFile(key))
                BTools.HelpPlayVideoFile(key);
        }

        /// <summary>
        /// A help entry with a URL or a video opens it; one that holds only text is shown in the
        /// floating help.
        /// </summary>
        public static void OpenInlineHelp(string key)
        {
            if (BTools.HelpHasURL(key) || BTools.HelpHasVideoFile(key))
                OpenHelp(key);
            else
                MainWindow.OpenFloatingHelp(key);
        }

        /// <summary>
        /// The one primary table that table is joined to as foreign table; null when there is
        /// none or more than one.
        /// </summary>
        public static RTable GetOnlyPrimaryTableJoinedToThisTable(RTable table)
        {
            if (table == null || UIStructure.database == null)
                return null;
            var primaries = UIStructure.database.joins.Where(j => j.foreign == table.name).Select(j => j.primary).Distinct().ToList();
            if (primaries.Count != 1)
                return null;
            return UIStructure.database.FindTable(primaries[0]);
        }

        /// <summary>
        /// In a workbook project a report shows the model stored with it; elsewhere null.
        /// </summary>
        public static DataTableModel GetWorkbookModel(string reportName)
        {
            if (!isWorkbookProject || reportName == null)
                return null;
            ARaw call = new ARaw(new BsonDocument { { "method", "GetWorkbookModel" }, { "project", activeproject }, { "name", reportName } });
            if (call.Execute().Succeeded())
            {
                BsonDocument model = call.response.GetDocumentOrNull("model");
                if (model != null)
                    return new DataTableModel(model, false);
            }
            return null;
        }
    }
}
