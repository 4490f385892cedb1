using System.Collections.Generic;
using MongoDB.Bson;
using BCommon;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// One entry per server job: each builds its request class and either runs it on a worker
    /// thread (handing the finished call to complete on the UI thread) or hands it back.
    /// </summary>
    static class API
    {
        /// <summary>
        /// Signs in and returns the server's details for the user (level, utid ...); null when
        /// the sign-in failed.
        /// </summary>
        public static BsonDocument SystemLogin(string company, string username, string password)
        {
            ASystemLogin call = new ASystemLogin(company, username, password);
            call.Execute();
            if (call.Succeeded())
                return call.details;
            return null;
        }

        public static void OpenProject(string project, CompleteFunction complete)
        {
            new AOpenProject(project).ExecuteOnThread(complete);
        }

        public static void GetPath(CompleteFunction complete)
        {
            new AGetPath().ExecuteOnThread(complete);
        }

        /// <summary>
        /// Built, not run: the caller executes it.
        /// </summary>
        public static AReadFile ReadFile(string filename, int lines)
        {
            return new AReadFile(filename, lines);
        }

        public static void ReadFile(string filename, int lines, CompleteFunction complete)
        {
            new AReadFile(filename, lines).ExecuteOnThread(complete);
        }

        public static void ProcessTextCommand(string command, CompleteFunction complete)
        {
            new AProcessTextCommand(command) { reportErrors = false }.ExecuteOnThread(complete);
        }

        public static AGetProjects GetProjects()
        {
            AGetProjects call = new AGetProjects();
            call.Execute();
            return call;
        }

        public static void GetProjects(CompleteFunction complete)
        {
            new AGetProjects().ExecuteOnThread(complete);
        }

        public static void GetDetailsEx(string project, RTable table, CompleteFunction complete)
        {
            new AGetDetailsEx(project, table).ExecuteOnThread(complete);
        }

        // Every caller shows a failure's errors itself, so the call shows none.
        public static void CopyDown(string project, string primaryTable, string primaryField, string foreignTable, string name, TargetSet targetSet, bool overwrite, CompleteFunction complete)
        {
            new ACopyDown(project, primaryTable, primaryField, foreignTable, name, targetSet, overwrite) { reportErrors = false }.ExecuteOnThread(complete);
        }

        /// <summary>
        /// A value profile of one field, built, not run: sortMode orders the values, limitRows
        /// caps how many come back.
        /// </summary>
        public static AGenProfile Profile(string project, string field, int sortMode, BsonDocument dataSet, bool alwaysShowNull, int rowLimitMode, int limitRows)
        {
            AGenProfile call = new AGenProfile();
            call.project = project;
            call.AddFieldEntry(FieldEntry.Create(field));
            call.sortMode = sortMode;
            call.targetSet = dataSet;
            call.alwaysShowNull = alwaysShowNull;
            call.rowLimitMode = rowLimitMode;
            call.limitRows = limitRows;
            return call;
        }

        /// <summary>
        /// A profile of field, run on a worker thread: with measureField, each value's function
        /// ("sum" ...) of measureField as its measure; with pivot, crosstabbed by that field;
        /// countAtTable counts at that table. dataSet null means all records, limitRows 0 no
        /// limit.
        /// </summary>
        public static void FProfile(string project, string field, string function, string pivot, string measureField, BsonDocument dataSet, string countAtTable,
            bool alwaysShowNull, bool favorInteger, int sortMode, string name, int limitRows, bool profilePercentColumn, bool zscore, CompleteFunction complete)
        {
            AGenProfile call = Profile(project, field, sortMode, dataSet, alwaysShowNull, 0, limitRows);
            call.name = name ?? "";
            call.pivot = pivot ?? "";
            if (!string.IsNullOrEmpty(measureField))
                call.measures = new BsonArray { new BsonDocument { { "function", function ?? "" }, { "field", measureField } } };
            call.countAtTable = countAtTable ?? "";
            call.favorInteger = favorInteger;
            call.profilePercentColumn = profilePercentColumn;
            call.zscore = zscore;
            call.ExecuteOnThread(complete);
        }

        public static void DropProject(string project, CompleteFunction complete)
        {
            new ADropProject(project).ExecuteOnThread(complete);
        }

        public static void UnloadProject(string project, CompleteFunction complete)
        {
            new AUnloadProject(project).ExecuteOnThread(complete);
        }

        public static void BuildAggregate(string project, string targetTable, string primaryTable, string field, string function, string name, TargetSet targetSet, bool overwrite, CompleteFunction complete)
        {
            new ABuildAggregate(project, targetTable, primaryTable, field, function, name, targetSet, overwrite).ExecuteOnThread(complete);
        }

        public static ALoadReports LoadReports()
        {
            ALoadReports call = new ALoadReports(UISystem.activeproject);
            call.Execute();
            return call;
        }

        public static void LoadReports(CompleteFunction complete)
        {
            new ALoadReports(UISystem.activeproject).ExecuteOnThread(complete);
        }

        static bool SaveReport(Report report, string collection, bool overwrite, ref string err)
        {
            ARaw call = new ARaw(new BsonDocument {
                { "method", "AddToCollection" },
                { "project", UISystem.activeproject },
                { "collection", collection },
                { "name", report.name ?? "" },
                { "type", report.type ?? "" },
                { "overwrite", overwrite },
                { "definition", report.Serialize() } });
            if (call.Execute().Succeeded())
                return true;
            err += call.ReportErrors("");
            return false;
        }

        /// <summary>
        /// Saves a new report into the project's REPORTS.
        /// </summary>
        public static bool AddReport(Report report, ref string err)
        {
            return SaveReport(report, "REPORTS", false, ref err);
        }

        public static bool UpdateReport(Report report, ref string err)
        {
            return SaveReport(report, "REPORTS", true, ref err);
        }

        /// <summary>
        /// Saves the report as a standardized report (CUSTOMREPORTS).
        /// </summary>
        public static bool AddSystemReport(Report report, ref string err)
        {
            return SaveReport(report, "CUSTOMREPORTS", true, ref err);
        }

        public static bool AddRelatedUser(string source, string target, ref string err)
        {
            ARaw call = new ARaw(new BsonDocument { { "method", "AddRelatedUser" }, { "project", UISystem.activeproject }, { "source", source ?? "" }, { "target", target ?? "" } });
            if (call.Execute().Succeeded())
                return true;
            err += call.ReportErrors("");
            return false;
        }

        public static void RequestCancelForThread(string threadId)
        {
            new ARequestCancelForThread(threadId).ExecuteOnThread(null);
        }

        public static void GetSysInfo(string type, CompleteFunction complete)
        {
            new AGetSysInfo(type).ExecuteOnThread(complete);
        }

        /// <summary>
        /// What the server reports about one thread, one row a line with tab-separated cells; the
        /// errors when it cannot tell.
        /// </summary>
        public static string GetSysInfoForThread(string threadId)
        {
            AGetSysInfo call = new AGetSysInfo(null) { threadId = threadId, reportErrors = false };
            if (!call.Execute().Succeeded())
                return call.ReportErrors("");
            List<string> lines = new List<string> { string.Join("\t", call.headers) };
            for (int r = 0; r < call.rows; r++)
            {
                lines.Add(string.Join("\t", call.data.GetRange(r * call.columns, call.columns)));
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Locks the project for this instance; the lock code, or "" when the lock was refused.
        /// </summary>
        public static string AcquireLockCode(string project, string instanceId, string message)
        {
            ARaw call = new ARaw(new BsonDocument { { "method", "LockCodeAcquire" }, { "project", project }, { "currentInstanceId", instanceId ?? "" }, { "message", message ?? "" } });
            if (call.Execute().Succeeded())
                return call.response.GetStringOrDefault("lockCode", "");
            return "";
        }

        /// <summary>
        /// Releases the lock; forAll releases it whichever instance holds it.
        /// </summary>
        public static bool UnLockProject(bool forAll, string project, string lockCode, string instanceId)
        {
            ARaw call = new ARaw(new BsonDocument { { "method", "LockCodeRelease" }, { "project", project }, { "lockCode", lockCode ?? "" }, { "currentInstanceId", instanceId ?? "" }, { "all", forAll } });
            return call.Execute().Succeeded();
        }

        public static void GetDetails(string project, CompleteFunction complete)
        {
            new AGetDetails(project).ExecuteOnThread(complete);
        }

        // Every caller shows a failure's errors itself, so the call shows none.
        public static void DeleteFields(string project, List<string> fields, CompleteFunction complete)
        {
            new ADeleteFields(project, fields) { reportErrors = false }.ExecuteOnThread(complete);
        }

        /// <summary>
        /// False also when the server could not be asked.
        /// </summary>
        public static bool FieldExists(string project, string table, string field)
        {
            AFieldExists call = new AFieldExists(project, table, field);
            call.Execute();
            return call.Succeeded() && call.exists;
        }

        /// <summary>
        /// With reportErrors false a failed count is not shown: the caller shows it.
        /// </summary>
        public static void CountDataSet(bool hint, string project, TargetSet dataSet, CompleteFunction complete, bool reportErrors = true)
        {
            new ACountDataSet(hint, project, dataSet) { reportErrors = reportErrors }.ExecuteOnThread(complete);
        }

        public static void Stats(bool hint, string project, string field, BsonDocument targetSet, CompleteFunction complete)
        {
            new AStats(project, field, targetSet, hint).ExecuteOnThread(complete);
        }

        public static void GetTemplates(string project, CompleteFunction complete)
        {
            new AGetTemplates(project).ExecuteOnThread(complete);
        }

        // Every caller shows a failure's errors itself, so the call shows none.
        public static void AddTemplate(string project, string name, List<string> fields, bool overwrite, CompleteFunction complete)
        {
            new AAddTemplate(project, name, fields, overwrite) { reportErrors = false }.ExecuteOnThread(complete);
        }

        public static void CreatePackage(string project, string name, bool push, string location, bool system, bool includeMeta, string targetProject, bool autolock, bool createMeta,
            List<string> tables, List<string> reports, List<string> templates, List<string> standardReports, CompleteFunction complete)
        {
            new ACreatePackage(project, name, push, location, system, includeMeta, targetProject, autolock, createMeta, tables, reports, templates, standardReports).ExecuteOnThread(complete);
        }
    }
}
