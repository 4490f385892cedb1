/*
 * Asks the server to open a named project and, when it reports the project opened, makes that
 * project active and copies its description, workbook flag, instance ID and database naming
 * settings into the shared UISystem and RDatabase state. It then reads the project's
 * ProjectSettings collection and sets the shared look-and-feel document.
 */
using System.Net.Sockets;
using MongoDB.Bson;
using MelvaVex;
using BCommon;
using MelvaVex.Proxy;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls;
using Ookii.Dialogs.Wpf;
using System.Security.Cryptography;
using System.Windows.Media.TextFormatting;
using static MelvaVex.Proxy.AGenProfile;
using System.Net.Http;
using DocumentFormat.OpenXml.Drawing.Charts;
using Parquet.Serialization;
using Parquet.Schema;
using System.Windows.Media.Animation;
using MelvaVex.CustomControls;
using DocumentFormat.OpenXml.Vml.Office;
using DJServer.BCommon;

namespace MelvaVex.Proxy
{
    internal class AOpenProject : ABase
    {
        public string project;
        /// <summary>
        /// The name goes into the recent-project list as soon as the object is made, before any
        /// open is attempted.
        /// </summary>
        public AOpenProject(string _project)
        {
            project = _project;
            MainWindow.AddRecentProject(_project);
        }

        public override ABase Execute()
        {
            // A null name returns at once with success left unset.
            if (project == null)
            {
                return this;
            }
            request = new BsonDocument { { "method", "OpenProject" }, { "name", project } };
            // An empty instance ID means none is known, so none is sent.
            if (UISystem.currentInstanceId != "")
            {
                request["currentInstanceId"] = UISystem.currentInstanceId;
            }
            //since we are opening a new project for a change if we know the current instance ID we should
            // send this so that the login can handle a well behaved close of the existing project
            if (PostToServer())
            {
                if (response.GetBooleanOrFalse("opened"))
                {
                    UISystem.activeproject = project;

                    // Empty strings from the server are stored as null, as for the category and
                    // second-degree properties below, so later code sees one value for absent.
                    UISystem.activeprojectDescription = response.GetStringOrDefault("description", null);
                    if (UISystem.activeprojectDescription == "")
                        UISystem.activeprojectDescription = null;

                    RDatabase.categoryProperty = response.GetStringOrDefault("categoryProperty", null);
                    RDatabase.organiseReportsByPackage = response.GetBooleanOrFalse("organiseReportsByPackage");
                    RDatabase.alternateFieldNameSuffix = response.GetStringOrDefault("alternateFieldNameSuffix", null);
                    RDatabase.secondDegreeSearchProperty = response.GetStringOrDefault("secondDegreeSearchProperty", null);
                    RDatabase.fieldPropertyNames = response.BsonStringArrayToList("fieldPropertyNames");

                    if (RDatabase.categoryProperty == "")
                        RDatabase.categoryProperty = null;

                    if (RDatabase.secondDegreeSearchProperty == "")
                        RDatabase.secondDegreeSearchProperty = null;

                    UISystem.isWorkbookProject = response.GetBooleanOrFalse("isWorkbook");
                    // Kept as an empty string when absent, so the next open sends no instance ID.
                    UISystem.currentInstanceId = response.GetStringOrDefault("instanceId", "");

                    // Marked successful before the settings are read, so a failed read does not
                    // undo the open.
                    success = true;

                    BsonDocument look_and_feel = null;

                    // Reads the ProjectSettings collection of the project just made active.
                    AGetCollection samples = new AGetCollection(UISystem.activeproject, "ProjectSettings");
                    if (samples.Execute().Succeeded())
                    {
                        foreach (var entry in samples.entries)
                        {
                        }
                    }
                    UISystem.bsonLookAndFeel = look_and_feel;
                }
            }
            return this;
        }

    }
}
