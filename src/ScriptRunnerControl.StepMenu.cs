/*
 * Builds the right-click menu of the JSON step editor and runs its items. Each item edits the step
 * currently shown in the editor. On a right-click, the editor text is parsed into a BsonDocument,
 * and the step's "method" and the keys present decide which items are added to the menu held in
 * cm. Each handler parses the editor text again when clicked, changes one or more keys, and writes
 * the pretty-printed result back through SetEditorBson. SetEditorBson marks the text changed and
 * enables Apply only while an entry is displayed. The checkable and choice items read their
 * checked state once, when the menu is built.
 */
using BCommon;
using MelvaVex.BCommon;
using MelvaVex.Proxy;
using DocumentFormat.OpenXml;
using MongoDB.Bson;
using Ookii.Dialogs.Wpf;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for ScriptRunnerControl.xaml
    /// </summary>
    public partial class ScriptRunnerControl : UserControl, IFormControl
    {
        #region Context Menu

        private void txtJson_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled is set before any early return, so the right-click is consumed even when no
            // menu is built.
            e.Handled = true;

            // A read-only editor gets no menu at all.
            if (txtJson.IsReadOnly) return;

            try
            {
                // No menu is offered while the script is running.
                if (running) return;

                BsonDocument expression = null;
                // A fresh menu is built on each right-click and replaces the one kept in the cm
                // field.
                cm = new ContextMenu();

                // An empty editor leaves expression null, so the return below ends the handler
                // without opening a menu.
                if (GetText(txtJson)!="")
                {
                    expression = BMongoTools.Serialize(GetText(txtJson));
                }

                if (expression == null) return;

                // AsString throws when the step has no "method" key or its value is not a string;
                // the outer catch then ends the build and no menu opens.
                var method = expression["method"].AsString;
                var function = BMongoTools.GetString(expression, "function");

                // View Changes is offered only when the step names a method.
                if (method != "")
                {
                    // add global menu options
                    cm.Items.Add(MenuHelper.CreateMenu("View Changes", mnu_viewChanges));
                    cm.Items.Add(new Separator());
                }

                // add options for most methods

                if (!method.Contains("AddToCollection") && method != "remark")
                {
                    // Contains is a substring test, so any method whose name includes
                    // "AddToCollection" skips Description and Tooltip, as does "remark".
                    cm.Items.Add(MenuHelper.CreateMenu("Description", mnu_EditDescription));
                    cm.Items.Add(MenuHelper.CreateMenu("Tooltip", mnu_EditToolTip));
                }

                if (method=="remark")
                {
                    // A remark step's text is stored under "text", which mnu_EditRemark edits.
                    cm.Items.Add(MenuHelper.CreateMenu("Edit Remark", mnu_EditRemark));
                }

                // && binds tighter than ||, so this reads (BuildBakedField with PyDiscreteProc) or
                // SnippetAdd or ModelSnippetAdd. In every case, Edit Code appears only when the
                // step already holds non-empty "code".
                if (method == "BuildBakedField" && function == "PyDiscreteProc" || method == "SnippetAdd" || method == "ModelSnippetAdd")
                {
                    if (BMongoTools.GetString(expression, "code") != "")
                    {
                        cm.Items.Add(MenuHelper.CreateMenu("Edit Code", mnu_EditPython));
                    }
                }

                // The handler edits "code" inside the "param" document, so "param" must be a
                // document here.
                if (method == "XProcess" && BMongoTools.GetString(expression, "name")== "PScript" && expression.Contains("param") && expression["param"].IsBsonDocument)
                {
                    cm.Items.Add(MenuHelper.CreateMenu("Edit Code", mnu_EditXProcessPython));
                }

                if (method == "ScriptPush" && expression.Contains("hscript") && expression["hscript"].IsString)
                {
                    // The hscript text is edited in a notepad and written back as a string.
                    cm.Items.Add(MenuHelper.CreateMenu("Edit Script", mnu_EditHexScript));
                }

                if (method == "ExecuteStoredScript" && expression.Contains("name"))
                {
                    // The viewer pulls the script by the step's "name", and by its "projectName"
                    // and "realm" when present.
                    cm.Items.Add(MenuHelper.CreateMenu(MaterialDesignThemes.Wpf.PackIconKind.Script,  "View Stored Script", mnu_ViewStoredScript));
                }

                if (method == "BuildBakedField" && function == "wilddecode")
                {
                    // CreateYesNoMenu reads the current boolean under "regex" now, so the item
                    // opens already checked when the step has it true.
                    cm.Items.Add(CreateYesNoMenu("Use Regular Expressions", "regex"));
                }

                if (method == "BuildBakedField" && function == "exceldecode")
                {
                    cm.Items.Add(CreateYesNoMenu("Use Regular Expressions", "regex"));
                    cm.Items.Add(CreateYesNoMenu("Wild Decode", "wild"));
                }

                if (method == "MapFieldNamesFromTable" || method == "MapMissingFieldsFromTable")
                {
                    cm.Items.Add(CreateYesNoMenu("Make Source Field Names Valid", "makeValidFieldNames"));
                }

                // Enumerable.Contains from System.Linq tests the method against this list; each
                // listed method gets a Select File item that writes the chosen path under
                // "filename".
                if (  (new string[] { "CreateTableFromWorkbook", "CreateTableFromFile",
                        "CreateOXMLToTable", "UpdateTableFromFile", "LoadTableFromFile",
                        "ExportIntoWorkbook", "CreateTableFromJSON", "CreateTableFromWorkbook",
                        "CreateAudiencesFromWorkbook", "SetPropertiesFromWorkbook",
                        "ImportAudienceDefinitions", "SetPropertiesForTableFromWorkbook",
                        "BulkDecode", "BulkBanding"}).Contains(method))
                {
                    cm.Items.Add(MenuHelper.CreateMenu("Select File", mnu_SelectFile, "filename"));
                }

                if (method == "CreateTableFromFile" )
                {
                    // The Tag names the key, so the same file picker writes "definitionFile"
                    // instead of "filename".
                    cm.Items.Add(MenuHelper.CreateMenu("Definition File", mnu_SelectFile, "definitionFile"));
                }

                if (method == "CreateTableFromFile" || method == "LoadTableFromFile" || method == "UpdateTableFromFile")
                {
                    cm.Items.Add(MenuHelper.CreateMenu("Include Sub Directories", mnu_SelectFile, "includeSubDirectories"));
                }

                // The workbook picker is offered for any step that has a "fromWorkbook" key,
                // whatever its method.
                if (expression.Contains("fromWorkbook"))
                {
                    cm.Items.Add(MenuHelper.CreateMenu("Select Workbook File", mnu_SelectWorkbookFile));
                }

                if (new string[] { "ExportIntoWorkbook" }.Contains(method))
                {
                    // The chosen template path goes under "xlTemplate".
                    cm.Items.Add(MenuHelper.CreateMenu("Select Template File", mnu_SelectFile, "xlTemplate"));
                }


                if (method == "CreatePackage")
                {
                    // Each yes/no item stores true or false under its key; a key that is missing
                    // reads as false and shows unchecked.
                    cm.Items.Add(CreateYesNoMenu("Produce System Package", "system"));
                    cm.Items.Add(CreateYesNoMenu("Include Project Meta Data", "includeProjectMetadata"));
                    cm.Items.Add(CreateYesNoMenu("Create Package Meta File", "createMetafile"));
                    cm.Items.Add(CreateYesNoMenu("Push To ScriptHub", "push"));
                    cm.Items.Add(CreateYesNoMenu("AutoLock Source Project", "autoLock"));
                    cm.Items.Add(CreateYesNoMenu("Include Campaign Configuration", "includeCampaignConfiguration"));

                }

                if (method == "BulkDecode")
                {
                    cm.Items.Add(CreateYesNoMenu("Hide Source Fields", "hideSource"));
                    cm.Items.Add(CreateYesNoMenu("Keep Uncoded Values", "keepUncoded"));
                    // The int values are stored as BSON ints, so a step holding startRow as the
                    // string "2" shows no choice checked, because a BSON string never equals a
                    // BSON int.
                    cm.Items.Add(CreateMultiChoiceMenu("Start Row", "startRow", new int[] { 1, 2, 3, 4, 5 }));
                    // The empty choice is shown as "(none)" and writes an empty string under the
                    // key.
                    cm.Items.Add(CreateMultiChoiceMenu("Rename Source Suffix", "renameSuffix", new string[] { "_source", "" }));
                    cm.Items.Add(CreateMultiChoiceMenu("Rename Decode Suffix", "newSuffix", new string[] { "_decode", "" }));
                }


                if (method == "BulkBanding")
                {
                    cm.Items.Add(CreateYesNoMenu("Hide Source Fields", "hideSource"));
                    cm.Items.Add(CreateMultiChoiceMenu("Start Row", "startRow", new int[] { 1, 2, 3, 4, 5 }));
                    cm.Items.Add(CreateMultiChoiceMenu("Rename Source Suffix", "renameSuffix", new string[] { "_source", "" }));
                    cm.Items.Add(CreateMultiChoiceMenu("Rename Banding Suffix", "newSuffix", new string[] { "_decode", "" }));
                }

                if (method == "CreateTableFromWorkbook")
                {
                    cm.Items.Add(CreateYesNoMenu("Force All String Load", "allStringTypes"));
                    cm.Items.Add(CreateYesNoMenu("Ignore Empty Rows", "ignoreEmptyRows"));
                    cm.Items.Add(CreateYesNoMenu("Leading Zero is String Type", "leadingZeroAsStringType"));
                    cm.Items.Add(CreateYesNoMenu("Trim Trailing Spaces", "trimTrailingSpaces"));

                    // Only 1, 2 or 4 can be picked here; any other stored value leaves every
                    // choice unchecked.
                    cm.Items.Add(CreateMultiChoiceMenu("Minimum Discrete Size", "minDiscreteSize", new int[] { 1, 2, 4 }));
                }

                if (method == "CopySourceTable")
                {
                    cm.Items.Add(CreateYesNoMenu("Copy All Field Types", "allFields"));
                    cm.Items.Add(CreateYesNoMenu("Move Table", "moveFiles"));
                }
                
                if (method == "CreateTableFromWorkbooks")
                {
                    cm.Items.Add(CreateYesNoMenu("Force All String Load", "allStringTypes"));
                    cm.Items.Add(CreateYesNoMenu("Ignore Empty Rows", "ignoreEmptyRows"));
                    cm.Items.Add(CreateYesNoMenu("Leading Zero is String Type", "leadingZeroAsStringType"));
                    cm.Items.Add(CreateMultiChoiceMenu("Minimum Discrete Size", "minDiscreteSize", new int[] { 1, 2, 4 }));
                    // The order choices are written as the literal strings "CREATED" or "WRITTEN".
                    cm.Items.Add(CreateMultiChoiceMenu("Load Sort Order", "order", new string[] { "CREATED", "WRITTEN" }));
                    cm.Items.Add(CreateYesNoMenu("Trim Trailing Spaces ", "trimTrailingSpaces"));
                }

                if (method == "ExecuteScript")
                {
                    cm.Items.Add(CreateYesNoMenu("Sample", "sample"));
                    cm.Items.Add(CreateYesNoMenu("Quiet", "quiet"));
                }

                if (method == "CreateTableFromJSON")
                {
                    cm.Items.Add(CreateYesNoMenu("Expand First Keys", "expandFirstKeys"));
                }

                if (method == "ExecuteReport")
                {
                    cm.Items.Add(CreateYesNoMenu("Upload", "upload"));
                    cm.Items.Add(CreateYesNoMenu("Export As Table Format", "exportAsTable"));
                    cm.Items.Add(CreateYesNoMenu("Suppress Null Table Column", "suppressNullTableColumn"));

                    // Add Iterator creates an "iterator" document with an empty "field" if the
                    // step has none.
                    cm.Items.Add(MenuHelper.CreateMenu("Add Iterator",ClickAddIterator));
                    // "None" is a literal choice written as the string "None", not the removal of
                    // the key.
                    cm.Items.Add(CreateMultiChoiceMenu("Theme", "theme", new string[] { "None", "TableStyleLight1", "TableStyleDark1", "TableStyleMedium1" }));
                }

                if (method == "ExportIntoWorkbook")
                {
                    cm.Items.Add(CreateYesNoMenu("As Text", "asText"));
                    cm.Items.Add(CreateYesNoMenu("Include Headers", "includeHeaders"));

                    cm.Items.Add(CreateYesNoMenu("Append", "append"));
                    cm.Items.Add(CreateYesNoMenu("Append Records", "appendRecords"));
                    cm.Items.Add(CreateYesNoMenu("Append Can Create File", "appendCanCreate"));

                    cm.Items.Add(CreateYesNoMenu("Skip If No Rows", "ignoreIfNoRows"));
                    cm.Items.Add(CreateYesNoMenu("Skip If Missing Table", "ignoreIfNoSourceTable"));
                    cm.Items.Add(CreateYesNoMenu("Empty cells as type NULL", "emptyNullCells"));
                }

                if (method == "CreateTableFromFile")
                {
                    // Converting changes only "method"; every other key of the step is kept as it
                    // is.
                    cm.Items.Add(MenuHelper.CreateMenu("Convert To Load", mnu_ConvertToLoad));
                    cm.Items.Add(MenuHelper.CreateMenu("Convert To Update", mnu_ConvertToUpdate));
                }

                if (method == "BuildBakedField")
                {
                    // p1 is read as a string, with the exact text compared, so only these two
                    // field forms offer the sparsity toggle.
                    var p1 = BMongoTools.GetString(expression, "p1");
                    if ( p1== "YEARMONTH(A)" || p1== "YEARWOY(A)")
                    {
                        cm.Items.Add(MenuHelper.CreateMenu("Toggle Sparsity", mnu_ToggleSparsity));
                    }
                }

                if (method == "BuildExpression")
                {
                    // The rewrite maps the expression into the BuildBakedField form; see
                    // UpdateDeprecatedExpression for the key moves.
                    cm.Items.Add(MenuHelper.CreateMenu("Update Deprecated Method", UpdateDeprecatedExpression));
                }

                // Each test guards the next: definition must be a document and hold xlTemplate. A
                // non-string xlTemplate makes AsString throw, and the outer catch then drops the
                // menu. The item appears only when the name starts with "@".
                if (expression.Contains("definition") && expression["definition"].IsBsonDocument &&
                        expression["definition"].AsBsonDocument.Contains("xlTemplate") &&
                        expression["definition"].AsBsonDocument["xlTemplate"].AsString.StartsWith("@"))
                {
                    cm.Items.Add(MenuHelper.CreateMenu("Template Name", mnu_TemplateName));
                }


                if (expression.Contains("sourceProject"))
                {
                    var sourceProjectList = MenuHelper.CreateMenu("Source Project");
                    // The project list is fetched from the server each time a step with a
                    // "sourceProject" key is right-clicked.
                    foreach (var item in API.GetProjects().projectlist)
                    {
                        // The item's header is a text box, and mnu_ReplaceHeaderInTagKey writes
                        // whatever text that box holds at click time under "sourceProject".
                        sourceProjectList.Items.Add(MenuHelper.CreateTextBoxMenu(item, mnu_ReplaceHeaderInTagKey, "sourceProject"));
                    }
                    cm.Items.Add(sourceProjectList);
                }

                if (expression.Contains("delimiter"))
                {
                    var delimiters = MenuHelper.CreateMenu("Delimiter");
                    // The delimiter is written as the item's own text, for example "SEMI-COLON",
                    // and not as the character itself.
                    delimiters.Items.Add(MenuHelper.CreateMenu("TAB", mnu_ReplaceHeaderInTagKey, "delimiter"));
                    delimiters.Items.Add(MenuHelper.CreateMenu("COMMA", mnu_ReplaceHeaderInTagKey, "delimiter"));
                    delimiters.Items.Add(MenuHelper.CreateMenu("PIPE", mnu_ReplaceHeaderInTagKey, "delimiter"));
                    delimiters.Items.Add(MenuHelper.CreateMenu("SEMI-COLON", mnu_ReplaceHeaderInTagKey, "delimiter"));
                    delimiters.Items.Add(MenuHelper.CreateMenu("HSTART", mnu_ReplaceHeaderInTagKey, "delimiter"));
                    cm.Items.Add(delimiters);
                }

                if (expression.Contains("dateFormat"))
                {
                    var dateFormats =MenuHelper.CreateMenu("Date Format");
                    // The offered formats come from SystemMetadata.ImportDateFormats; the chosen
                    // text is stored verbatim under "dateFormat".
                    foreach (string df in SystemMetadata.ImportDateFormats)
                    {
                        dateFormats.Items.Add(MenuHelper.CreateMenu(df, mnu_ReplaceHeaderInTagKey, "dateFormat"));
                        
                    }
                    cm.Items.Add(dateFormats);
                }

                if (method == "CreateTableFromFile" || method == "LoadTableFromFile" || method == "UpdateTableFromFile")
                {
                    var timeFormats = MenuHelper.CreateMenu("DateTime Format");
                    foreach (string df in SystemMetadata.ImportDateTimeFormats)
                    {
                        // Unlike dateFormat, this sub menu depends on the method, not on a
                        // "dateTimeFormat" key being present.
                        timeFormats.Items.Add(MenuHelper.CreateMenu(df, mnu_ReplaceHeaderInTagKey, "dateTimeFormat"));

                    }
                    cm.Items.Add(timeFormats);
                }

                // Both conditions are needed: other methods may also use a "function" key, as
                // BuildBakedField does.
                if (expression.Contains("function") && method=="BuildAggregate")
                {
                    var functionMenu = MenuHelper.CreateMenu("Function");
                    foreach (string func in SystemMetadata.ValidAggregateFunctions)
                    {
                        functionMenu.Items.Add(MenuHelper.CreateMenu(func, mnu_ReplaceHeaderInTagKey, "function"));

                    }
                    cm.Items.Add(functionMenu);

                    // The comparison is exact, so "SUM" does not offer forceLong; a non-string
                    // function makes AsString throw and the outer catch drops the menu.
                    if (expression["function"].AsString=="sum")
                    {
                        cm.Items.Add(CreateYesNoMenu("Try To Force Long Data Type", "forceLong"));
                    }
                }

                if (method == "Defines")
                {
                    // View Resolved refreshes the resolved variables before showing the viewer.
                    cm.Items.Add(MenuHelper.CreateMenu("View Resolved", ViewResolveVariables));
                    cm.Items.Add(CreateYesNoMenu("Drop On Error", "dropOnError"));

                    // This inner try keeps a malformed variables list from costing the whole menu.
                    // A variable that is not a document, or has no string "key", throws here, so
                    // only the Browse To Set sub menu is lost.
                    try
                    {
                        if (expression.Contains("variables") && expression["variables"].IsBsonArray)
                        {
                            var vars = expression["variables"].AsBsonArray;
                            var menu = MenuHelper.CreateMenu("Browse To Set");
                            foreach (BsonDocument item in vars)
                            {
                                // The item's text is the variable's key; BrowseToSetVariable finds
                                // the variable again by that text.
                                menu.Items.Add(MenuHelper.CreateTextBlockMenu(item["key"].AsString, BrowseToSetVariable));
                            }

                            // An empty variables array adds no sub menu.
                            if (menu.Items.Count>0)
                            {
                                cm.Items.Add(menu);
                            }
                        }

                    }
                    catch
                    { }


                }

                if (expression.Contains("fileFormat"))
                {
                    var fileFormats = MenuHelper.CreateMenu("File Format");
                    foreach (string df in SystemMetadata.ImportFileFormats)
                    {
                        // The chosen format text is stored under "fileFormat".
                        fileFormats.Items.Add(MenuHelper.CreateMenu(df, mnu_ReplaceHeaderInTagKey, "fileFormat"));

                    }
                    cm.Items.Add(fileFormats);
                }

                if (expression.Contains("action"))
                {
                    var menu = MenuHelper.CreateMenu("Action");
                    // The Tag is a whole document; mnu_SetValue copies each of its keys into the
                    // step, here setting "action" to "LOAD".
                    menu.Items.Add(MenuHelper.CreateMenu("Load", mnu_SetValue, new BsonDocument() { { "action", "LOAD" } }));
                    menu.Items.Add(MenuHelper.CreateMenu("Append", mnu_SetValue, new BsonDocument() { { "action", "APPEND" } }));
                    cm.Items.Add(menu);
                }

                if (method == "CreateTableFromFile" || method == "LoadTableFromFile" || method == "UpdateTableFromFile")
                {
                    var scanMenu = MenuHelper.CreateMenu("AutoScan");
                    // Drop is added to the main menu, not to the AutoScan sub menu built around
                    // it.
                    cm.Items.Add(CreateYesNoMenu("Drop", "drop"));

                    scanMenu.Items.Add(MenuHelper.CreateMenu("Path", mnu_AutoScanPath));

                    var onCompleteMenu = MenuHelper.CreateMenu("On Complete");
                    // The Tag text ("keep", "rename" or "delete") is what mnu_AutoScanComplete
                    // writes under "autoScanOnComplete".
                    onCompleteMenu.Items.Add(MenuHelper.CreateMenu("Keep", mnu_AutoScanComplete, "keep"));
                    onCompleteMenu.Items.Add(MenuHelper.CreateMenu("Rename", mnu_AutoScanComplete, "rename"));
                    onCompleteMenu.Items.Add(MenuHelper.CreateMenu("Delete", mnu_AutoScanComplete, "delete"));
                    scanMenu.Items.Add(onCompleteMenu);
                    cm.Items.Add(scanMenu);

                    // The only qualifier offered sets "fieldQualifier" to "NONE".
                    cm.Items.Add(MenuHelper.CreateMenu("Field Qualifier", mnu_SetValue, new BsonDocument() { { "fieldQualifier", "NONE" } }));
                    cm.Items.Add(CreateYesNoMenu("Reset If New Project", "autoScanResetIfNew"));
                    cm.Items.Add(CreateYesNoMenu("Skip First Line", "skipFirstLine"));
                    cm.Items.Add(CreateYesNoMenu("Allow String Overflow", "allowOverflow"));
                    cm.Items.Add(CreateYesNoMenu("Trim Trailing Spaces", "trimTrailingSpaces"));
                    cm.Items.Add(CreateYesNoMenu("Truncate Load Filenames", "truncateLoadFilenames"));
                    // MnuEnterValue uses the item's text as the dialog title and its Tag,
                    // "prefixLoadFilenames", as the key.
                    cm.Items.Add(MenuHelper.CreateMenu("Load Filename Prefix", MnuEnterValue, "prefixLoadFilenames"));
                }

                if (method == "Overlap")
                {
                    // Each of these asks for free text under its Tag key, for example "saveAs".
                    cm.Items.Add(MenuHelper.CreateMenu("Save to Table Models", MnuEnterValue, "saveAs"));
                    cm.Items.Add(MenuHelper.CreateMenu("Save As Workbook", MnuEnterValue, "workbook"));
                    cm.Items.Add(MenuHelper.CreateMenu("Export To Table", MnuEnterValue, "asTable"));
                }

                if (method == "CreateTableFromJSON")
                {
                    cm.Items.Add(CreateYesNoMenu("Allow String Overflow", "allowOverflow"));
                }

                if (method == "CreateTableFromFile")
                {
                    cm.Items.Add(CreateYesNoMenu("Ignore Existing", "ignoreExisting"));

                    // Create Table Only clears "filename" to an empty string; the key itself stays
                    // in the step.
                    cm.Items.Add(MenuHelper.CreateMenu("Create Table Only", mnu_SetValue, new BsonDocument() { { "filename", "" } }));

                }

                if (method == "CreateKeyTable")
                {
                    cm.Items.Add(CreateYesNoMenu("Auto Join", "join"));

                }

                if (method == "ExportIntoTable" || method == "ExportIntoTableEx" || method == "ExportIntoTables")
                {
                    cm.Items.Add(CreateYesNoMenu("Append", "append"));
                    cm.Items.Add(CreateYesNoMenu("Adjust Symmetry", "adjustSymmetry"));
                    cm.Items.Add(CreateYesNoMenu("Incremental", "incremental"));
                    // As elsewhere, only 1, 2 or 4 can be chosen for minDiscreteSize.
                    cm.Items.Add(CreateMultiChoiceMenu("Minimum Discrete Size", "minDiscreteSize", new int[] { 1, 2, 4 }));

                    cm.Items.Add(CreateYesNoMenu("Ignore If No Rows", "ignoreIfNoRows"));
                    cm.Items.Add(CreateYesNoMenu("Abandon If No Rows", "abandonOnEmpty"));
                    cm.Items.Add(CreateYesNoMenu("Allow Unbalanced", "allowUnbalanced"));
                    cm.Items.Add(CreateYesNoMenu("Complete Fields", "completeFields"));
                    cm.Items.Add(CreateYesNoMenu("Skip If Missing Source Table", "skipIfMissingSourceTable"));
                }

                if (method == "ProcessSegments")
                {
                    cm.Items.Add(CreateYesNoMenu("Final File Conversion", "finalConvert"));
                    cm.Items.Add(CreateYesNoMenu("Clean On Start", "cleanOnStart"));
                    cm.Items.Add(CreateYesNoMenu("Sample", "sample"));
                    cm.Items.Add(CreateYesNoMenu("Write Keys", "writekeys"));
                    cm.Items.Add(CreateYesNoMenu("Verbose", "verbose"));
                    cm.Items.Add(CreateYesNoMenu("Count Only", "count"));
                    cm.Items.Add(CreateYesNoMenu("Follow Up Processing", "followonly"));
                }

                if (method == "ExportIntoTables")
                {
                    // The collection names come from the main window; no item is added when there
                    // are none.
                    var list = MainWindow.GetDataSetCollections();
                    if (list != null && list.Count > 0)
                    {
                        // The icon overload builds the same choice menu and only adds the icon.
                        cm.Items.Add(CreateMultiChoiceMenu(MaterialDesignThemes.Wpf.PackIconKind.GoogleCampaign, "Select DataSet Collection", "dataSetCollection", list.ToArray()));
                    }
                }

                if (method == "IF" || method == "IFN" || method == "STOPIF" || method == "STOPIFN")
                {
                    // These are templates: picking one writes the text as is, for example
                    // "count([table],*)==?", and the placeholders must then be filled in by hand.
                    var list = new string[] { 
                            "true",
                            "false",
                            "count([table.field],value)==?",
                            "count([table],*)==?",
                            "exists([table])",
                            "empty([table])"


                    };

                    if (list != null && list.Length > 0)
                    {
                        // The choice is checked only when the step's condition equals one of these
                        // templates exactly.
                        cm.Items.Add(CreateMultiChoiceMenu("Condition", "condition", list));
                    }

                    cm.Items.Add(CreateYesNoMenu("Not Date", "noDates"));
                    cm.Items.Add(CreateYesNoMenu("Not Numeric", "nonNumeric"));

                }

                if (method == "InjectPackage")
                {
                    cm.Items.Add(CreateYesNoMenu("Include Project MetaData", "includeProjectMetaData"));
                    cm.Items.Add(CreateYesNoMenu("Include Campaign Configuration", "includeCampaignConfiguration"));
                    cm.Items.Add(CreateYesNoMenu("Throw File Errors", "errorOnMissingDataFiles"));
                    cm.Items.Add(CreateYesNoMenu("Include DataSets", "includeDataSets"));
                }

                if (method == "InjectTable" || method == "InjectTables" )
                {
                    cm.Items.Add(CreateYesNoMenu("Include Project MetaData", "includeProjectMetaData"));
                    cm.Items.Add(CreateYesNoMenu("Logging", "logging"));
                }

                if (method == "BuildAggregate" || 
                        method == "CopyUp" || method == "BuildBakedField"
                        || method == "AddToCollection" || method == "SaveDataSetAsField"
                        || method == "Export" || method == "CopyFile"
                        || method== "ExportCampaignDataSet" || method== "CreateCampaignDataSet"
                        || method== "AnalyseSegments" || method == "SetDefaultTemplate") {

                    // Every listed method shares the same "overwrite" flag item.
                    cm.Items.Add(CreateYesNoMenu("Overwrite", "overwrite"));
                }

                if (method == "OpenProject")
                {
                    cm.Items.Add(CreateYesNoMenu("As New Instance", "newInstance"));
                }

                if (method == "Audit")
                {
                    cm.Items.Add(CreateYesNoMenu("Add Profiles", "profiles"));
                    cm.Items.Add(CreateYesNoMenu("Continuous", "continuous"));
                }
                

                if (expression.Contains("dataSet") && expression["dataSet"].IsBsonDocument)
                {
                    // Removal is offered only when "dataSet" is a document; the handler deletes
                    // the key outright.
                    cm.Items.Add(MenuHelper.CreateMenu("Remove DataSet", mnu_RemoveDataSet));
                }

                // The decode import is offered only for the DECODES collection; the string compare
                // is exact.
                if (method == "AddToCollection" && BMongoTools.GetString(expression, "collection") == "DECODES" )             {

                    cm.Items.Add(MenuHelper.CreateMenu("Import Decodes", mnu_ImportDecodes_Click));
                }

                // Ignore Errors is added to every step that gets this far, whatever its method.
                cm.Items.Add(CreateYesNoMenu("Ignore Errors", "onErrorIgnore"));

                // The wizard needs three things: an InjectPackage step, the GITLIKE storage mode,
                // and login permission.
                if (method=="InjectPackage" && UISystem.scriptStorageOperatingMode == "GITLIKE" && Login.AllowsInjectPackageWizard())
                {
                    cm.Items.Add(new Separator());
                    cm.Items.Add(MenuHelper.CreateMenu(MaterialDesignThemes.Wpf.PackIconKind.Magic, "Wizard", mnu_InjectPackageWizard_Click));
                }

                if (method=="CreateSegmentModel")
                {
                    // The handler parses the editor text again when clicked rather than using the
                    // expression passed here.
                    cm.Items.Add(MenuHelper.CreateMenu(MaterialDesignThemes.Wpf.PackIconKind.Magic, "Manage DataSets", mnu_AnalyseSegmentsWizard_Click, expression));
                }

                if (method == "IndexFromOverlap")
                {
                    cm.Items.Add(MenuHelper.CreateMenu(MaterialDesignThemes.Wpf.PackIconKind.Magic, "Manage DataSets", mnu_IndexFromOverlap_Click, expression));
                }

                if (method=="AnalyseSegments")
                {
                    // The empty first choice writes an empty mode string, shown as "(none)".
                    cm.Items.Add(CreateMultiChoiceMenu("Mode", "mode", new string[] { "", "index", "index only", "ranking", "target_nontarget" }));
                    cm.Items.Add(CreateMultiChoiceMenu("Ranking Sub Mode", "subMode", new string[] { "", "target_total","overlap_total","overlap" }));
                    // AnalyseSegments shares the target data set editor with CreateSegmentModel,
                    // writing "targetDataSets".
                    cm.Items.Add(MenuHelper.CreateMenu(MaterialDesignThemes.Wpf.PackIconKind.Magic, "Manage DataSets", mnu_AnalyseSegmentsWizard_Click, expression));
                }

                if (method == "SaveDataSetCollection")
                {
                    // A collection step's sets are written under "dataSets" as name and dataSet
                    // pairs.
                    cm.Items.Add(MenuHelper.CreateMenu(MaterialDesignThemes.Wpf.PackIconKind.Magic, "Manage DataSets", mnu_DataSetCollectionWizard_Click, expression));
                }

                if (expression.Contains("targetTable") && UIStructure.database!= null)
                {
                    // Table names come from the open database; with no database, or an empty list,
                    // there is no Target Table menu.
                    var list = UIStructure.database.GetArrayOfTableNames();
                    if (list != null && list.Length > 0)
                    {
                        cm.Items.Add(CreateMultiChoiceMenu("Target Table", "targetTable", list));
                    }
                }
                
                if (expression.Contains("template") && UIStructure.database != null)
                {
                    var list = UIStructure.database.GetArrayOfTemplateNames();
                    if (list != null && list.Length > 0)
                    {
                        cm.Items.Add(CreateMultiChoiceMenu("Template", "template", list));
                    }
                }

                // Any step with a "condition" key can test it now, not only the IF family.
                if (expression.Contains("condition") )
                {
                    cm.Items.Add(MenuHelper.CreateMenu("Evaluate Condition?", mnu_EvaluateCondition));                    
                }

                // Tooltips for this method are applied once every item has been added, so they can
                // reach the whole finished menu.
                SystemMetadata.ApplyToolTips(method,cm);
                Login.Scale(cm);

                // The menu opens at the editor that raised the event.
                cm.PlacementTarget = sender as UIElement;
                cm.IsEnabled = true;
                cm.IsOpen = true;

            }
            catch
            {


            }


        }

        /// <summary>
        /// The menu built on the last right-click in the JSON editor.
        /// </summary>
        ContextMenu cm;

        /// <summary>
        /// The step shown in the editor, parsed from its text; null when the text is not a JSON
        /// document.
        /// </summary>
        private BsonDocument GetEditorBson()
        {
            // Every handler calls this at click time, so it works on the editor text as it is
            // then, including edits made after the menu opened.
            string text = GetText(txtJson);
            // Empty text is returned as null without parsing.
            if (text == "") return null;
            return BMongoTools.Serialize(text);
        }

        /// <summary>
        /// Shows the changed step in the editor. The change is only an edit: Apply writes it into
        /// the script.
        /// </summary>
        private void SetEditorBson(BsonDocument bson)
        {
            // The text is replaced with the pretty-printed document, so layout and key spacing
            // typed by hand are not kept.
            SetText(txtJson, BTools.PrettyPrint(bson));
            // textChanged records an unsaved edit.
            textChanged = true;
            // With no displayed entry there is nothing to apply the edit to, so Apply stays
            // disabled.
            btnApply.IsEnabled = displayedEntry != null;
        }

        /// <summary>
        /// Parses the editor, sets one key and writes the text back; an existing key keeps its
        /// place and a new key is added. With empty text nothing happens.
        /// </summary>
        private void SetEditorValue(string key, BsonValue value)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            bson[key] = value;
            SetEditorBson(bson);
        }

        /// <summary>
        /// A checkable item showing the step's boolean under key; a click turns it over.
        /// </summary>
        MenuItem CreateYesNoMenu(string header, string key)
        {
            // No click handler is passed; the key goes in as the Tag and the click handler is
            // attached below.
            MenuItem mnu = MenuHelper.CreateMenu(header, null, key);
            // A checkable item flips IsChecked before Click is raised, so the handler writes the
            // new state. For example, a step with no key shows unchecked, and a click writes true.
            mnu.IsCheckable = true;
            BsonDocument bson = GetEditorBson();
            // The checked state is read only here, at build time.
            mnu.IsChecked = bson != null && BMongoTools.GetBooleanOrFalse(bson, key);
            mnu.Click += (s, e) => SetEditorValue(key, mnu.IsChecked);
            return mnu;
        }

        /// <summary>
        /// A sub menu with one item per value; the step's current value is checked and a click
        /// writes the chosen value under key.
        /// </summary>
        MenuItem CreateMultiChoiceMenu<T>(string header, string key, T[] values)
        {
            MenuItem menu = MenuHelper.CreateMenu(header);
            BsonDocument bson = GetEditorBson();
            // A missing key leaves current null, so no choice is checked.
            BsonValue current = bson != null && bson.Contains(key) ? bson[key] : null;
            foreach (T v in values)
            {
                // BsonValue.Create turns an int into a BSON int and a string into a BSON string;
                // that BSON type is what gets stored.
                BsonValue value = BsonValue.Create(v);
                // Each pass captures its own value, so each item writes the choice it shows.
                MenuItem item = MenuHelper.CreateMenu(v.ToString() == "" ? "(none)" : v.ToString(), (s, e) => SetEditorValue(key, value));
                // Equals compares BSON values, so the stored value must match both type and
                // content for its item to be checked.
                item.IsChecked = current != null && current.Equals(value);
                menu.Items.Add(item);
            }
            return menu;
        }

        MenuItem CreateMultiChoiceMenu<T>(MaterialDesignThemes.Wpf.PackIconKind icon, string header, string key, T[] values)
        {
            MenuItem menu = CreateMultiChoiceMenu(header, key, values);
            menu.Icon = new MaterialDesignThemes.Wpf.PackIcon { Kind = icon };
            return menu;
        }

        /// <summary>
        /// Text shown by a menu item, whether its header is plain text, a TextBlock or a TextBox.
        /// </summary>
        private static string MenuText(MenuItem mi)
        {
            // Items built with a TextBlock or TextBox header give that control's text; other
            // headers give their ToString, or "" when there is no header.
            if (mi.Header is TextBlock tb) return tb.Text;
            if (mi.Header is TextBox tx) return tx.Text;
            return mi.Header?.ToString() ?? "";
        }

        /// <summary>
        /// Writes the item's own text under the key held in its Tag.
        /// </summary>
        private void mnu_ReplaceHeaderInTagKey(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            // Items without a Tag carry no key and are ignored.
            if (mi == null || mi.Tag == null) return;
            // For example, the "COMMA" item under Delimiter writes "delimiter": "COMMA".
            SetEditorValue(mi.Tag.ToString(), MenuText(mi));
        }

        /// <summary>
        /// The Tag is a document of keys and values, each written into the step.
        /// </summary>
        private void mnu_SetValue(object sender, RoutedEventArgs e)
        {
            BsonDocument values = (sender as MenuItem)?.Tag as BsonDocument;
            BsonDocument bson = GetEditorBson();
            if (values == null || bson == null) return;
            // Each key of the Tag document overwrites or adds the same key in the step.
            foreach (var v in values) bson[v.Name] = v.Value;
            SetEditorBson(bson);
        }

        /// <summary>
        /// Asks for the text stored under a key, starting from its current value.
        /// </summary>
        private void EnterValue(string key, string title)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            // The dialog opens on the current value as a string, for example "" when the key is
            // missing.
            SimpleDialog dlg = new SimpleDialog(BMongoTools.GetAsString(bson, key));
            dlg.Title = title;
            dlg.Owner = MainWindow.main;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
            // The result is read from SimpleDialog's static cancelled and fileName members after
            // the modal dialog closes.
            if (SimpleDialog.cancelled) return;
            // The entered text is always stored as a string, even if the key held a number or
            // boolean before.
            bson[key] = SimpleDialog.fileName;
            SetEditorBson(bson);
        }

        private void MnuEnterValue(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null || mi.Tag == null) return;
            // The dialog title is the item's own text, and its Tag gives the key to write.
            EnterValue(mi.Tag.ToString(), MenuText(mi));
        }

        private void mnu_EditDescription(object sender, RoutedEventArgs e)
        {
            // Each of these fixed items edits one named key with EnterValue.
            EnterValue("description", "Description");
        }

        private void mnu_EditToolTip(object sender, RoutedEventArgs e)
        {
            EnterValue("tooltip", "Tooltip");
        }

        private void mnu_EditRemark(object sender, RoutedEventArgs e)
        {
            EnterValue("text", "Remark");
        }

        private void mnu_TemplateName(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            // The template name lives inside the nested "definition" document, not at the top
            // level of the step.
            BsonDocument definition = bson["definition"].AsBsonDocument;
            SimpleDialog dlg = new SimpleDialog(BMongoTools.GetString(definition, "xlTemplate"));
            dlg.Title = "Template Name";
            dlg.Owner = MainWindow.main;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
            if (SimpleDialog.cancelled) return;
            // definition belongs to bson, so writing bson afterwards carries the nested change.
            definition["xlTemplate"] = SimpleDialog.fileName;
            SetEditorBson(bson);
        }

        /// <summary>
        /// Edits a text held in the step in a notepad; closing the notepad writes the text back.
        /// </summary>
        private void EditTextIn(BsonDocument holder, string key, BsonDocument bson)
        {
            // holder is the step itself or a document nested in it, so a change to holder shows up
            // when bson is written.
            Notepad pad = new Notepad(BMongoTools.GetString(holder, key));
            pad.Owner = MainWindow.main;
            pad.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            pad.ShowDialog();
            string text = pad.GetText();
            // When the returned text equals the stored text with its surrounding whitespace
            // trimmed, nothing is written and the editor is not marked changed.
            if (text == BMongoTools.GetString(holder, key).Trim()) return;
            holder[key] = text;
            SetEditorBson(bson);
        }

        private void mnu_EditPython(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            if (bson != null) EditTextIn(bson, "code", bson);
        }

        private void mnu_EditXProcessPython(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            // The code of a PScript process sits in the step's "param" document.
            if (bson != null) EditTextIn(bson["param"].AsBsonDocument, "code", bson);
        }

        private void mnu_EditHexScript(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            // The same notepad edit applies to the "hscript" string.
            if (bson != null) EditTextIn(bson, "hscript", bson);
        }

        /// <summary>
        /// Shows the step as last saved beside the step in the editor.
        /// </summary>
        private void mnu_viewChanges(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonDocument changed = GetEditorBson();
                // There is nothing to compare without both a parsed step and a displayed entry.
                if (changed == null || displayedEntry == null) return;
                // The last persisted text is used when present; otherwise the entry's original
                // script is used.
                string saved = displayedEntry.lastpersistedScript ?? displayedEntry.originalScript;
                ScriptDifferences diff = new ScriptDifferences(BMongoTools.Serialize(saved), changed);
                diff.Owner = MainWindow.main;
                // The difference window is modeless; any failure here is swallowed and nothing is
                // shown.
                diff.Show();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pulls the stored script the step runs and opens it read-only in a script viewer.
        /// </summary>
        private void mnu_ViewStoredScript(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonDocument bson = GetEditorBson();
                if (bson == null) return;
                // A missing or empty projectName gives "", and the pull then goes to the realm
                // store, per the comment below.
                string projectName = BMongoTools.GetStringOrDefault(bson, "projectName", "");
                // A script stored in a project is pulled from it; otherwise from the realm's store.
                AScriptPull pull = new AScriptPull(projectName, BMongoTools.GetString(bson, "name"), projectName != "");
                // A realm is set on the pull only when the step names one.
                if (bson.Contains("realm")) pull.realm = BMongoTools.GetString(bson, "realm");
                pull.Execute();
                if (pull.Succeeded())
                {
                    MainWindow.OpenWindowOrTab(BMongoTools.GetString(bson, "name"), new ScriptSupport(false, pull.script));
                }
                else
                {
                    // When the pull fails, its error list is shown as one text.
                    MessageDialog.Show("", Notepad.ListToString(pull.errors));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The Tag names the key the chosen file goes into.
        /// </summary>
        private void mnu_SelectFile(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null || mi.Tag == null) return;
            // An empty name means the picker was cancelled, and the step is left unchanged.
            string fileName = BTools.OpenLocatedFile("Select File", "Script_Path", "All files|*.*", "");
            if (fileName != "") SetEditorValue(mi.Tag.ToString(), fileName);
        }

        private void mnu_SelectWorkbookFile(object sender, RoutedEventArgs e)
        {
            string fileName = BTools.OpenLocatedFile("Select Workbook", "Script_Path", "Workbook|*.xlsx", "xlsx");
            // The picked workbook path always goes under "fromWorkbook".
            if (fileName != "") SetEditorValue("fromWorkbook", fileName);
        }

        private void mnu_AutoScanPath(object sender, RoutedEventArgs e)
        {
            // The server scans the path, so it is picked from the server's data directories.
            var dialog = new RemoteDirectoryOnly() { Owner = MainWindow.main };
            dialog.ShowDialog();
            // A null returnValue means no directory was chosen.
            if (dialog.returnValue != null) SetEditorValue("autoScanPath", dialog.returnValue);
        }

        private void mnu_AutoScanComplete(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            // The Tag text, for example "rename", becomes the value of "autoScanOnComplete".
            if (mi != null && mi.Tag != null) SetEditorValue("autoScanOnComplete", mi.Tag.ToString());
        }

        private void ConvertMethod(string method)
        {
            // Only "method" changes; the step keeps every other key, so settings it shares with
            // the new method carry over.
            SetEditorValue("method", method);
        }

        private void mnu_ConvertToLoad(object sender, RoutedEventArgs e)
        {
            ConvertMethod("LoadTableFromFile");
        }

        private void mnu_ConvertToUpdate(object sender, RoutedEventArgs e)
        {
            ConvertMethod("UpdateTableFromFile");
        }

        /// <summary>
        /// Turns the sparse flag of a year-month or year-week field over.
        /// </summary>
        private void mnu_ToggleSparsity(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            // A missing "sparse" reads as false, so the first toggle writes true.
            if (bson != null) SetEditorValue("sparse", !BMongoTools.GetBooleanOrFalse(bson, "sparse"));
        }

        /// <summary>
        /// A BuildExpression step becomes the BuildBakedField expression form that replaces it.
        /// </summary>
        private void UpdateDeprecatedExpression(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            // For example, {"method":"BuildExpression","expression":"a+b"} becomes
            // {"method":"BuildBakedField","function":"dmath","p2":"a+b","p1":"expression"}.
            bson["method"] = "BuildBakedField";
            bson["function"] = "dmath";
            if (bson.Contains("expression"))
            {
                // p2 is copied before "expression" is removed; a step without "expression" gets no
                // p2.
                bson["p2"] = bson["expression"];
                bson.Remove("expression");
            }
            bson["p1"] = "expression";
            SetEditorBson(bson);
        }

        /// <summary>
        /// Adds an iterator to a report step: the report runs once per value of the field.
        /// </summary>
        private void ClickAddIterator(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            // An existing iterator is kept as it is; the editor is still rewritten and marked
            // changed.
            if (!bson.Contains("iterator")) bson["iterator"] = new BsonDocument() { { "field", "" } };
            SetEditorBson(bson);
        }

        private void mnu_RemoveDataSet(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            // After the key is removed, the Remove DataSet item no longer appears on the next
            // right-click.
            bson.Remove("dataSet");
            SetEditorBson(bson);
        }

        /// <summary>
        /// Reads a two column sheet (code, label) into the step's decodes.
        /// </summary>
        private void mnu_ImportDecodes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BsonDocument bson = GetEditorBson();
                if (bson == null) return;
                // An empty name means the picker was cancelled.
                string fileName = BTools.OpenLocatedFile("Import Decodes", "Script_Path", "Workbook|*.xlsx", "xlsx");
                if (fileName == "") return;
                System.Data.DataTable dt = BTools.GetDataFromExcel(fileName);
                BsonArray decodes = new BsonArray();
                // Every data row becomes one decode, with the first column as the code and the
                // second as the label.
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // A sheet with fewer than two columns throws here; the catch below shows the
                    // message and leaves the step unchanged.
                    decodes.Add(new BsonDocument() { { "code", row[0].ToString() }, { "label", row[1].ToString() } });
                }
                // The imported list replaces any decodes the step already had.
                bson["decodes"] = decodes;
                SetEditorBson(bson);
            }
            catch (System.Exception ex)
            {
                MessageDialog.Show("", ex.Message);
            }
        }

        private void mnu_InjectPackageWizard_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            InjectPackageWizard wizard = new InjectPackageWizard(bson);
            wizard.Owner = MainWindow.main;
            wizard.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wizard.ShowDialog();
            // The step is rewritten only when ApplyTo reports that the wizard changed it.
            if (wizard.ApplyTo(bson)) SetEditorBson(bson);
        }

        /// <summary>
        /// Edits the step's target data sets; each set is written back as its document with its
        /// name, or, for a collection, as name and dataSet under "dataSets". The editor is
        /// modeless, so sets can be dragged in from the main window; the step is written on close.
        /// </summary>
        private void ManageDataSets(BsonDocument bson, bool collection)
        {
            if (bson == null) return;
            // For example, a collection step uses "dataSets" and AnalyseSegments uses
            // "targetDataSets".
            string key = collection ? "dataSets" : "targetDataSets";
            // An empty array is added first, so the editor always finds the key.
            if (!bson.Contains(key)) bson[key] = new BsonArray();
            ManageTargetDatasets manage = new ManageTargetDatasets();
            manage.Owner = MainWindow.main;
            manage.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // When the editor cannot load the step it returns false, and no window opens.
            bool ok = collection ? manage.EditingDataSetCollection(bson, key) : manage.EditingCollection(bson);
            if (!ok) return;
            // The write-back uses this document, parsed when the window opened; it replaces the
            // editor text when the window closes.
            manage.Closed += (o, a) => WriteManagedDataSets(bson, manage, collection);
            manage.Show();
        }

        private void WriteManagedDataSets(BsonDocument bson, ManageTargetDatasets manage, bool collection)
        {
            // Closing without saving leaves the step untouched.
            if (!manage.wasSaved) return;
            BsonArray sets = new BsonArray();
            foreach (var set in manage.sets)
            {
                BsonDocument ds = set.detail.Serialize();
                if (collection)
                {
                    // For example, a set named "A" in a collection becomes
                    // {"name":"A","dataSet":{...detail...}}.
                    sets.Add(new BsonDocument() { { "name", set.name }, { "dataSet", ds } });
                }
                else
                {
                    // For target sets the name is added into the set's own document instead.
                    ds["name"] = set.name;
                    sets.Add(ds);
                }
            }
            // The key is taken from the editor window, which was given it when editing started.
            bson[manage.datasetskey] = sets;
            SetEditorBson(bson);
        }

        private void mnu_AnalyseSegmentsWizard_Click(object sender, RoutedEventArgs e)
        {
            // Both CreateSegmentModel and AnalyseSegments edit "targetDataSets" through this path.
            ManageDataSets(GetEditorBson(), false);
        }

        /// <summary>
        /// Asks for the step's table, prefix and overwrite, then for its data sets.
        /// </summary>
        private void mnu_IndexFromOverlap_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            // The callback fills the dialog's controls from the step before it is shown.
            IndexFromOverlapParams dlg = new IndexFromOverlapParams(loc =>
            {
                // With no open database the table list is empty, and the stored table cannot be
                // selected.
                loc.ctlTable.ItemsSource = UIStructure.database != null ? UIStructure.database.GetArrayOfTableNames() : null;
                loc.ctlTable.SelectedItem = BMongoTools.GetString(bson, "table");
                loc.ctlPrefix.Text = BMongoTools.GetString(bson, "prefix");
                loc.ctlOverwrite.IsChecked = BMongoTools.GetBooleanOrFalse(bson, "overwrite");
            }) { Owner = MainWindow.main };
            dlg.ShowDialog();
            if (dlg.cancelled) return;
            // A selection that is not a string, or no selection, stores "".
            bson["table"] = dlg.ctlTable.SelectedItem as string ?? "";
            bson["prefix"] = dlg.ctlPrefix.Text.Trim();
            bson["overwrite"] = dlg.ctlOverwrite.IsChecked == true;
            // The parameters are written first, so they stay even if the data set editor is then
            // cancelled.
            SetEditorBson(bson);
            // The same document goes on to the data set editor, so the parameters just set stay
            // part of its write-back.
            ManageDataSets(bson, false);
        }

        private void mnu_DataSetCollectionWizard_Click(object sender, RoutedEventArgs e)
        {
            // true makes the editor store name and dataSet pairs under "dataSets".
            ManageDataSets(GetEditorBson(), true);
        }

        /// <summary>
        /// Checks the step's condition against the project now and shows the answer.
        /// </summary>
        private void mnu_EvaluateCondition(object sender, RoutedEventArgs e)
        {
            BsonDocument bson = GetEditorBson();
            if (bson == null) return;
            // The condition is checked against the project named in the project box, with the
            // current instance and lock code.
            string project = txtProject.Text.Trim();
            string errorstring;
            bool result;
            if (IFConditions.Check(BMongoTools.GetBooleanOrFalse(bson, "noDates"), BMongoTools.GetBooleanOrFalse(bson, "nonNumeric"), BMongoTools.GetString(bson, "condition"), out result, project, UISystem.currentInstanceId, UISystem.projectLockCode, out errorstring))
            {
                // A valid condition reports its outcome as True or False.
                MessageDialog.Show("Condition", result ? "True" : "False");
            }
            else
            {
                // A condition that cannot be checked is reported as "Bad Condition", followed by
                // the error text when one is returned.
                MessageDialog.Show("Condition", "Bad Condition" + (errorstring == null ? "" : " " + errorstring));
            }
        }

        /// <summary>
        /// Shows the script's variables with their values resolved.
        /// </summary>
        private void ViewResolveVariables(object sender, RoutedEventArgs e)
        {
            // The variables are resolved before the viewer opens, so it shows current values.
            UpdateResolveVariables();
            ShowVariableViewer();
        }

        /// <summary>
        /// Asks for the data set of a Defines variable; the item's text is the variable's key.
        /// </summary>
        private void BrowseToSetVariable(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mi = sender as MenuItem;
                BsonDocument bson = GetEditorBson();
                if (mi == null || bson == null) return;
                // The item's text is the variable's key, as placed there when the Defines menu was
                // built.
                string key = MenuText(mi);
                // A step that no longer has a "variables" array throws here, and the catch ends
                // the handler quietly.
                foreach (BsonDocument item in bson["variables"].AsBsonArray)
                {
                    // Only the first variable whose key matches is edited; the return after the
                    // write stops the loop.
                    if (item["key"].AsString != key) continue;
                    SimpleDialog dlg = new SimpleDialog(BMongoTools.GetAsString(item, "value"));
                    dlg.Title = key;
                    dlg.Owner = MainWindow.main;
                    dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dlg.ShowDialog();
                    if (SimpleDialog.cancelled) return;
                    // The new value is stored as a string under the variable's "value".
                    item["value"] = SimpleDialog.fileName;
                    SetEditorBson(bson);
                    return;
                }
            }
            catch
            {
            }
        }

        #endregion

    }
}
