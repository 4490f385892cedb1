/*
 * Chooses and opens the editor window for a computed field by reading keys of its creator BSON
 * document: "method" first, then "function", and for some cases "type", "routine", "auto" or "p1".
 * OpenEditor reads the creator from a table field, while EditInScript reads the bson of a script
 * entry and passes the runner and the entry by ref to the editor's constructor. CanEdit and
 * CanEditInScript answer from the same keys whether an edit should be offered. Their rules are not
 * identical to each other or to the openers, so a change to one switch has to be checked against
 * the other three. When no case matches, nothing opens and no error is raised.
 */
using BCommon;
using System.Text;
using System.Windows;

namespace MelvaVex
{
    class ObjectEditing
    {
        /// <summary>
        /// The rTable argument is not read; the editor is chosen from the field's creator alone,
        /// and a null field or a field without a creator opens nothing.
        /// </summary>
        internal static void OpenEditor(RTable rTable, RField rField)
        {
            Window wnd = null;
            if (rField != null)
            {
                // This runs before creatorAPI is read; the null checks after it still cover a
                // field with no creator available.
                rField.GetFieldCreator();
                if (rField.creatorAPI != null && rField.creatorAPI.creator != null)
                {
                    string method = BMongoTools.GetString(rField.creatorAPI.creator, "method");
                    string function = BMongoTools.GetString(rField.creatorAPI.creator, "function");
                    string p1 = BMongoTools.GetString(rField.creatorAPI.creator, "p1");
                    // Method names not listed here, including "BuildExpression", leave wnd null,
                    // so nothing is shown.
                    switch (method)
                    {
                        case "BuildAggregate":
                            wnd = new AddAggregate(rField.creatorAPI.creator);
                            break;
                        case "CopyUp":
                            wnd = new CopyUp(rField.creatorAPI.creator);
                            break;
                        case "AddDerivedField":
                            // A derived field opens an editor only when its type is "decoded"; any
                            // other type falls through with no window.
                            if (BMongoTools.GetString(rField.creatorAPI.creator, "type") == "decoded")
                            {
                                wnd = new SDecode(rField.creatorAPI.creator);
                            }
                            break;
                        case "BuildBakedField":
                            switch (function)
                            {
                                case "PyDiscreteProc":
                                    // A PyDiscreteProc with a non-empty "routine" opens the
                                    // stored-routine editor. Otherwise it gets a programmer
                                    // control hosted by OpenWindowOrTab, and the window returned
                                    // from that call is positioned and shown by the block below.
                                    if (BMongoTools.GetString(rField.creatorAPI.creator, "routine") != "")
                                    {
                                        wnd = new AStoredRoutine(rField.creatorAPI.creator);
                                    }
                                    else
                                    {
                                        wnd = MainWindow.OpenWindowOrTab("Discrete UDF", new ProgrammerControl(rField.creatorAPI.creator),
                                            false, null, false);
                                    }
                                    break;
                                case "datasetdecode":
                                    wnd = new WaterfallList(rField.creatorAPI.creator);
                                    break;
                                case "numberband":
                                    // Only a true "auto" flag picks the automatic banding editor;
                                    // any other value opens the custom bands editor. For example,
                                    // {method:"BuildBakedField", function:"numberband", auto:true}
                                    // gives AddAutoBanded.
                                    if (BMongoTools.GetBooleanOrFalse(rField.creatorAPI.creator, "auto"))
                                    {
                                        wnd = new AddAutoBanded(rField.creatorAPI.creator);
                                    }
                                    else
                                    {
                                        wnd = new AddCustomBanded(rField.creatorAPI.creator);
                                    }
                                    break;
                                case "wilddecode":
                                    wnd = new WDInline(rField.creatorAPI.creator);
                                    break;
                                case "exceldecode":
                                case "inlinedecode":
                                    wnd = new DInline(rField.creatorAPI.creator);
                                    break;
                                case "copydowndiscrete":
                                    wnd = new AddCopyDown(rField.creatorAPI.creator);
                                    break;
                                case "rank":
                                case "rank2":
                                    wnd = new AddRank(rField.creatorAPI.creator);
                                    break;
                                case "processcolumns":
                                    wnd = new AddProcessedColumns(rField.creatorAPI.creator);
                                    break;
                                default:
                                    // Unlisted functions go to the general baked-field editor,
                                    // except the pair function "dmath" with p1 "expression", which
                                    // gets the expression editor.
                                    if (function == "dmath" && p1 == "expression")
                                    {
                                        wnd = new AddCoreExpression(rField.creatorAPI.creator);
                                    }
                                    else
                                    {
                                        wnd = new AddBakedFieldEx(rField.creatorAPI.creator);
                                    }
                                    break;
                            }
                            break;
                    }
                }
            }
            if (wnd != null)
            {
                // Every editor is non-modal and centred over the main window, which also becomes
                // its owner.
                wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wnd.Owner = MainWindow.main;
                wnd.Show();
            }
        }

        internal static bool CanEdit(RField rField)
        {
            // A null field, a field without a creator or a method not listed in the switch all
            // reach the final return false.
            if (rField != null)
            {
                rField.GetFieldCreator();
                if (rField.creatorAPI != null && rField.creatorAPI.creator != null)
                {
                    string method = BMongoTools.GetString(rField.creatorAPI.creator, "method");
                    string function = BMongoTools.GetString(rField.creatorAPI.creator, "function");
                    switch (method)
                    {
                        // "BuildExpression" counts as editable here although OpenEditor has no
                        // case for it.
                        case "BuildExpression":
                        case "BuildAggregate":
                        case "CopyUp":
                            return true;
                        case "AddDerivedField":
                            return BMongoTools.GetString(rField.creatorAPI.creator, "type") == "decoded";
                        case "BuildBakedField":
                            // Every non-empty function counts as editable. The listed names return
                            // the same value as the default, and only an empty function string
                            // returns false.
                            switch (function)
                            {
                                case "numberband":
                                case "copydowndiscrete":
                                case "rank":
                                case "rank2":
                                case "wilddecode":
                                case "inlinedecode":
                                case "processcolumns":
                                case "datasetdecode":
                                    return true;
                                case "":
                                    return false;
                                default:
                                    return true;
                            }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The entry is taken by ref and handed on by ref to each editor's constructor. The null
        /// checks cover only the runner and the entry itself, not entry.bson.
        /// </summary>
        internal static void EditInScript(ScriptRunnerControl scriptRunnerControl, ref ScriptRunnerControl.ScriptEntry entry)
        {
            try
            {
                if (scriptRunnerControl != null && entry != null)
                {
                    Window wnd = null;
                    string method = BMongoTools.GetString(entry.bson, "method");
                    string function = BMongoTools.GetString(entry.bson, "function");
                    string p1 = BMongoTools.GetString(entry.bson, "p1");
                    switch (method)
                    {
                        case "BuildAggregate":
                            wnd = new AddAggregate(scriptRunnerControl, ref entry);
                            break;
                        case "AddDerivedField":
                            if (BMongoTools.GetString(entry.bson, "type") == "decoded")
                            {
                                wnd = new SDecode(scriptRunnerControl, ref entry);
                            }
                            break;
                        case "CopyUp":
                            wnd = new CopyUp(scriptRunnerControl, ref entry);
                            break;
                        case "BuildBakedField":
                            switch (function)
                            {
                                case "PyDiscreteProc":
                                    if (BMongoTools.GetString(entry.bson, "routine") != "")
                                    {
                                        wnd = new AStoredRoutine(scriptRunnerControl, ref entry);
                                    }
                                    else
                                    {
                                        // Here the programmer control is opened through
                                        // OpenWindowOrTab with true as the third argument. The
                                        // method then returns at once, so the Owner and Show block
                                        // below is skipped for this path.
                                        MainWindow.OpenWindowOrTab("Programmed Field",
                                            new ProgrammerControl(scriptRunnerControl, ref entry), true, null, false);
                                        return;
                                    }
                                    break;
                                case "rank":
                                case "rank2":
                                    wnd = new AddRank(scriptRunnerControl, ref entry);
                                    break;
                                case "datasetdecode":
                                    wnd = new WaterfallList(scriptRunnerControl, ref entry);
                                    break;
                                case "numberband":
                                    if (BMongoTools.GetBooleanOrFalse(entry.bson, "auto"))
                                    {
                                        wnd = new AddAutoBanded(scriptRunnerControl, ref entry);
                                    }
                                    else
                                    {
                                        wnd = new AddCustomBanded(scriptRunnerControl, ref entry);
                                    }
                                    break;
                                case "wilddecode":
                                    wnd = new WDInline(scriptRunnerControl, ref entry);
                                    break;
                                case "exceldecode":
                                case "inlinedecode":
                                    wnd = new DInline(scriptRunnerControl, ref entry);
                                    break;
                                case "copydowndiscrete":
                                    wnd = new AddCopyDown(scriptRunnerControl, ref entry);
                                    break;
                                case "processcolumns":
                                    wnd = new AddProcessedColumns(scriptRunnerControl, ref entry);
                                    break;
                                default:
                                    if (function == "dmath" && p1 == "expression")
                                    {
                                        wnd = new AddCoreExpression(scriptRunnerControl, ref entry);
                                    }
                                    else
                                    {
                                        wnd = new AddBakedFieldEx(scriptRunnerControl, ref entry);
                                    }
                                    break;
                            }
                            break;
                    }
                    // Other editors are shown non-modally with the main window as owner; an
                    // unmatched method or a non-decoded derived field leaves wnd null and nothing
                    // opens.
                    if (wnd != null)
                    {
                        wnd.Owner = MainWindow.main;
                        wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        wnd.Show();
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Needs only a non-null entry, unlike EditInScript, which also needs a runner.
        /// </summary>
        internal static bool CanEditInScript(ScriptRunnerControl.ScriptEntry entry)
        {
            if (entry != null)
            {
                string method = BMongoTools.GetString(entry.bson, "method");
                string function = BMongoTools.GetString(entry.bson, "function");
                switch (method)
                {
                    case "BuildAggregate":
                    case "BuildExpression":
                    case "CopyUp":
                        return true;
                    case "AddDerivedField":
                        return BMongoTools.GetString(entry.bson, "type") == "decoded";
                    case "BuildBakedField":
                        // Every baked field counts as editable here, an empty function included;
                        // this differs from CanEdit, which rejects an empty function.
                        switch (function)
                        {
                            case "numberband":
                            case "copydowndiscrete":
                            case "rank":
                            case "rank2":
                            case "wilddecode":
                            case "inlinedecode":
                            case "processcolumns":
                            case "datasetdecode":
                                return true;
                            default:
                                return true;
                        }
                    // Methods not listed, such as an AddDerivedField-like name spelled
                    // differently, are not editable.
                    default:
                        return false;
                }
            }
            return false;
        }
    }
}
