/*
 * Keeps the active project's schema and related lookups as process-wide static state for the UI.
 * RefreshStructure fetches the structure from the server, resets the cached state, then stores the
 * database and palette and posts the UI updates to the dispatcher. The lookup helpers read that
 * database and return null or empty lists while it is absent. Campaign id translations are loaded
 * lazily on first request and cached, and a failure flag stops further fetches until Reset or
 * ClearTargetSetCampaignInfo clears it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Collections.Generic;
using System;
using System.Windows.Threading;
using BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using DJServer.BCommon;
using MongoDB.Bson.Serialization;
using ClosedXML.Excel;
using System.Text.Json;
using Telerik.Windows.Controls;

namespace MelvaVex;

/// <summary>
/// Fixed UI switches; only CachedMainCountGrid can change at run time.
/// </summary>
internal class UIConfig
{
    internal static readonly bool AllowAllGridDrags = true;
    internal static readonly bool EnableWindowOfWindows = false;
    internal static bool CachedMainCountGrid = true;
}

internal class UIStructure
{
    public static RDatabase database;
    public static BsonDocument palette;
    public static bool campaigningSupported;
    private static DataTableModel campaignDetailsModel = null;
    private static bool campaignDetailsModelException = false;

    public static bool ValidObjectName(string name)
    {
        return BTools.ValidObjectName(ref name);
    }

    /// <summary>
    /// Reset runs after the call in both outcomes, so an earlier project's schema and campaign
    /// cache do not outlive a refresh; on success database is assigned after Reset, which would
    /// otherwise set it back to null. UI work is posted with BeginInvoke, so this method does not
    /// wait on the UI thread.
    /// </summary>
    public static void RefreshStructure()
    {
        campaigningSupported = false;
        // With no active project the state is only cleared, and the server is not contacted.
        if (UISystem.activeproject != null && UISystem.activeproject != "")
        {
            // Clears any earlier structure error shown before the new attempt.
            Application.Current.Dispatcher.BeginInvoke(() => MainWindow.StructureError(null));

            AGetStructure call = new AGetStructure(UISystem.activeproject);
            call.Execute();
            if (call.Succeeded())
            {
                campaigningSupported = call.campaigningSupported;
                Reset();
                database = call.database;
                palette = call.defaultPalette;
                Application.Current.Dispatcher.BeginInvoke(() => UISystem.SetPalette(palette));

            }
            else
            {
                Reset();
                Application.Current.Dispatcher.BeginInvoke(() => MainWindow.StructureError(call));
            }
        }
        else
        {
            Reset();
        }
    }

    /// <summary>
    /// Returns the dataset on the field's own table whose extended name matches; a match that is
    /// not an RDataSet gives null through the as cast.
    /// </summary>
    internal static RDataSet GetDataSet(RField field)
    {
        if (database != null && field != null && field.table != null)
        {
            foreach (RField f in field.table.datasets)
            {
                if (f.GetExtendedName() == field.GetExtendedName())
                {
                    return f as RDataSet;
                }
            }
        }
        return null;
    }

    internal static void Close()
    {
        database = null;

    }

    /// <summary>
    /// Accepts "Table" or "Table.Field" and looks up the table part in both, so "Orders.Total"
    /// gives the Orders table; three or more parts give null.
    /// </summary>
    internal static RTable GetTableFromEntity(string field)
    {
        if (database != null && field != null)
        {
            string[] parts = field.Split('.');
            if (parts.Length == 1)
            {
                return database.FindTable(parts[0]);
            }
            else if (parts.Length == 2)
            {
                return database.FindTable(parts[0]);
            }
        }
        return null;
    }

    /// <summary>
    /// Only the two-part "Table.Field" form resolves; "Orders" alone or "a.b.c" return null.
    /// </summary>
    internal static RField GetFieldFromEntity(string field)
    {
        if (database != null && field != null)
        {
            string[] parts = field.Split('.');
            if (parts.Length == 0)
                return null;
            else if (parts.Length == 2)
            {
                RTable table = database.FindTable(parts[0]);
                if (table != null)
                {
                    return table.FindField(parts[1]);
                }
            }
        }
        return null;
    }

    internal static RTable FindTable(string nm)
    {
        if (nm != null && database != null)
        {
            return database.FindTable(nm);
        }

        return null;
    }

    /// <summary>
    /// A failure in either step sets campaignDetailsModelException; if building or running the call
    /// threw, call can still be null, and reading its response then throws into the second catch.
    /// </summary>
    private static void RefreshTargetSetCampaignInfo()
    {
        ARaw call = null;
        try
        {
            BsonDocument request = new BsonDocument("method", "GetCampaignHistory");
            request["project"] = UISystem.activeproject != null ? UISystem.activeproject : "";
            call = new ARaw(request);
            call.Execute();
        }
        catch
        {
            campaignDetailsModelException = true;
        }


        try
        {
            if (call.response != null)
            {
                campaignDetailsModel = new DataTableModel(call.response["model"].AsBsonDocument);
            }
            else
            {
                campaignDetailsModelException = true;
            }
        }
        catch
        {
            campaignDetailsModelException = true;
        }

    }

    public static void ClearTargetSetCampaignInfo()
    {
        campaignDetailsModel = null;
        campaignDetailsModelException = false;
    }

    /// <summary>
    /// The model's first list holds ids and its second the translated values at the same index, so
    /// ids [c1, c2] with values [Spring, Autumn] turn "c2" into "Autumn"; an unknown id, a failed
    /// load or any exception returns s unchanged.
    /// </summary>
    internal static string GetTranslatedCampaignId(string s)
    {
        try
        {
            // After a load has failed, lookups skip the server until the flag is cleared.
            if (!campaignDetailsModelException)
            {
                if (campaignDetailsModel == null)
                {
                    RefreshTargetSetCampaignInfo();
                }

                if (campaignDetailsModel != null)
                {
                    int i = campaignDetailsModel.grid[0].IndexOf(s);
                    if (i != -1)
                        return campaignDetailsModel.grid[1][i];
                }
            }
        }
        catch
        {
            campaignDetailsModel = null;
            campaignDetailsModelException = true;
        }
        return s;
    }

    /// <summary>
    /// Clears both the schema and the campaign cache.
    /// </summary>
    internal static void Reset()
    {
        database = null;
        ClearTargetSetCampaignInfo();
    }

    /// <summary>
    /// Adds one entry for each join where this table is the primary side and the foreign table
    /// exists, so two joins to the same table list it twice.
    /// </summary>
    internal static List<RTable> GetForeignTables(RTable templateTable)
    {
        List<RTable> tables = new List<RTable>();
        if (templateTable != null && database != null)
        {
            foreach (RJoin j in database.joins)
            {
                if (j.primary == templateTable.name && database.FindTable(j.foreign) != null)
                {
                    tables.Add(database.FindTable(j.foreign));
                }
            }
        }
        return tables;
    }

    /// <summary>
    /// The reverse of GetForeignTables: collects the primary table of each join in which this table
    /// is the foreign side.
    /// </summary>
    internal static List<RTable> GetPrimaryTables(RTable templateTable)
    {
        List<RTable> tables = new List<RTable>();
        if (templateTable != null && database != null)
        {
            foreach (RJoin j in database.joins)
            {
                if (j.foreign == templateTable.name && database.FindTable(j.primary) != null)
                {
                    tables.Add(database.FindTable(j.primary));
                }
            }
        }
        return tables;
    }

    internal static List<string> GetPrimaryTableNames(RTable templateTable)
    {
        List<string> tablenames = new List<string>();
        List<RTable> primaryTables = GetPrimaryTables(templateTable);
        foreach (RTable t in primaryTables)
        {
            tablenames.Add(t.name);
        }
        return tablenames;
    }

    internal static List<string> GetForeignTableNames(RTable templateTable)
    {
        List<string> tablenames = new List<string>();
        List<RTable> foreignTables = GetForeignTables(templateTable);
        foreach (RTable t in foreignTables)
        {
            tablenames.Add(t.name);
        }
        return tablenames;
    }
}
