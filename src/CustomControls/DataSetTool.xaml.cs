/*
 * Shows one TargetSet as a toolbar item: its name sits in an editable text box and its record
 * count is fetched from the server. Set binds the set and starts Calculate. Calculate disables the
 * control, asks API.CountDataSet for counts, and in the callback shows the last outer total,
 * re-enables the control and appends a serialized snapshot to history. Drops, drop-menu choices,
 * functions from ApplyFunction and ResolveTo all change the TargetSet and then call Calculate, so
 * each finished change adds one history entry. Undo drops the newest entry and rebuilds the set
 * from the one before it.
 */
using BCommon;
using MelvaVex.BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace MelvaVex.CustomControls
{
    public partial class DataSetTool : UserControl
    {
        /// <summary>
        /// The set that every action edits. Undo swaps in a new TargetSet instance, so a reference
        /// taken earlier keeps pointing at the replaced object.
        /// </summary>
        public TargetSet dataSet;
        /// <summary>
        /// Display name given to Set, with a generated name when it was empty; lblName_KeyUp writes
        /// later edits to dataSet.name, not to this field.
        /// </summary>
        public string name;
        /// <summary>
        /// Built on the first non-field drop and reused for every later one.
        /// </summary>
        private ContextMenu dropMenu;

        /// <summary>
        /// Shared by all instances; they have no colour assigned until Init runs.
        /// </summary>
        private static SolidColorBrush whiteBrush = new SolidColorBrush();
        private static SolidColorBrush lightGrayBrush = new SolidColorBrush();
        private static SolidColorBrush darkGrayBrush = new SolidColorBrush();

        /// <summary>
        /// Call once before any tool is shown, because the static brushes are created without their
        /// colours.
        /// </summary>
        public static void Init()
        {
            whiteBrush.Color = Colors.White;
            lightGrayBrush.Color = Colors.LightGray;
            darkGrayBrush.Color = Colors.DarkGray;
        }

        /// <summary>
        /// One snapshot per finished Calculate, each with a "lblCount" key that holds the label
        /// text at that time; the last entry always matches the current state.
        /// </summary>
        List<BsonDocument> history = new List<BsonDocument>();

        public DataSetTool()
        {
            InitializeComponent();
            UISystem.Style(this);

            BTools.TranslateSpaceOn(lblName);

            // Fixed size of every tool on the toolbar.
            Height = 50;
            Width = 250;
            Loaded += DataSetTool_Loaded;
        }

        private void DataSetTool_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing keeps the name from being put back into edit mode if the control is
            // loaded again after leaving and re-entering the visual tree.
            Loaded -= DataSetTool_Loaded;
            EditAndFocus();
        }

        /// <summary>
        /// Must run before any other action, because every method after it uses dataSet.
        /// </summary>
        public void Set(ToolBar toolbar, string _name, TargetSet ts)
        {
            dataSet = ts;
            name = _name;

            border.Background = lightGrayBrush;

            if (name == "")
            {
                // An empty name becomes a name from the toolbar's item count: with 3 items already
                // present it is "DataSet 4".
                name = "DataSet " + (((CollectionView)toolbar.Items).Count + 1).ToString();
            }

            lblName.Text = name;
            // Placeholder shown until the count request answers.
            lblCount.Content = "...";

            Calculate();

            MouseEnter += ToolbarItem_MouseEnter;
            MouseLeave += ToolbarItem_MouseLeave;
        }

        /// <summary>
        /// Each call adds exactly one history entry, whether the count request succeeds or not.
        /// </summary>
        private void Calculate()
        {
            BsonDocument histEntry = new BsonDocument();
            try
            {
                // Snapshot taken before the request so the failure path still has something to
                // record; if Serialize throws, an empty document is kept instead.
                histEntry = dataSet.Serialize();
            }
            catch { }

            // Disabled while the request is in flight, so no further edit can start a second
            // calculation at the same time.
            IsEnabled = false;

            API.CountDataSet(false, UISystem.activeproject, dataSet, (_call) =>
            {
                ACountDataSet call = (ACountDataSet)_call;

                if (call.Succeeded())
                {
                    dataSet.ApplyCounts(call);
                    // The last element is the figure shown: totals of [120, 45] display the
                    // formatted 45.
                    List<long> totals = dataSet.GetOuterTotalsCounts();

                    if (totals != null && totals.Count > 0)
                    {
                        lblCount.Content = BaseTargetSet.nformat(totals[totals.Count - 1]);
                        IsEnabled = true;

                        // Serialized again after ApplyCounts so the stored snapshot includes the
                        // new counts.
                        histEntry = dataSet.Serialize();
                        histEntry["lblCount"] = lblCount.Content.ToString();

                        history.Add(histEntry);
                        return;
                    }
                }

                // Reached on failure or when no totals come back; the label resets and the
                // pre-request snapshot is recorded.
                lblCount.Content = "...";

                histEntry["lblCount"] = lblCount.Content.ToString();

                history.Add(histEntry);

                IsEnabled = true;
            }, false);
        }

        /// <summary>
        /// Hover highlight: light gray at rest, white under the mouse.
        /// </summary>
        private void ToolbarItem_MouseLeave(object sender, MouseEventArgs e)
        {
            border.Background = lightGrayBrush;
        }

        private void ToolbarItem_MouseEnter(object sender, MouseEventArgs e)
        {
            border.Background = whiteBrush;
        }

        /// <summary>
        /// Double-click puts the name back into edit mode.
        /// </summary>
        private void SetToolDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditAndFocus();
        }

        private void SetToolLostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the name box ends editing until the next double-click or load.
            lblName.IsReadOnly = true;
        }

        //https://www.wpf-tutorial.com/drag-and-drop/drag-and-drop/
        private void Grid_Drop(object sender, DragEventArgs e)
        {
            // Marked handled first so enclosing elements do not process the same drop as well.
            e.Handled = true;
            // A tool dropped onto itself is ignored.
            if (GlobalDrag.draggedForm == this) return;

            // A dropped field, other than a flag field, is added straight into the set; any other
            // drag opens the And/Or/Remove menu instead.
            if (GlobalDrag.IsField() && !GlobalDrag.IsFlagFieldField())
            {
                // With no field object nothing is added and no recalculation runs.
                if (GlobalDrag.AsField().FieldObject != null)
                {
                    TelerikScratchControl.AddRowFromDroppedField(dataSet);

                    Calculate();
                }
            }
            else
            {
                if (dropMenu == null)
                {
                    dropMenu = new ContextMenu();

                    dropMenu.Items.Add(MenuHelper.CreateMenu("And", AndDrop));
                    dropMenu.Items.Add(MenuHelper.CreateMenu("Or", OrDrop));
                    dropMenu.Items.Add(MenuHelper.CreateMenu("Remove", RemoveDrop));

                    Login.Scale(dropMenu);
                }

                // The menu opens at the element that received the drop.
                dropMenu.PlacementTarget = sender as UIElement;
                dropMenu.IsOpen = true;
            }
        }

        private void OrDrop(object sender, RoutedEventArgs e)
        {
            // Each menu handler passes its keyword to DropWithLogic and then recalculates.
            dataSet.DropWithLogic("or");
            Calculate();
        }

        private void AndDrop(object sender, RoutedEventArgs e)
        {
            dataSet.DropWithLogic("and");
            Calculate();
        }

        private void RemoveDrop(object sender, RoutedEventArgs e)
        {
            dataSet.DropWithLogic("remove");
            Calculate();
        }

        /// <summary>
        /// Turns a case-insensitive function name into an SIntrinsic, asking for any parameters
        /// through a modal dialog whose results are read from static members. A null or unknown
        /// name does nothing. A cancelled dialog returns at once, and text that does not parse
        /// leaves the intrinsic null, so no change and no recalculation happen.
        /// </summary>
        internal void ApplyFunction(string function)
        {
            if (function != null)
            {
                SIntrinsic intrinsic = null;

                switch (function.ToUpper())
                {
                    case "INVERT":
                        intrinsic = new SIntrinsic();
                        intrinsic.function = "invert";
                        break;
                    case "RANDOM":
                        {
                            NameDialog snameDlg = new NameDialog(true);
                            snameDlg.Title = "Random Size";
                            snameDlg.lblName.Content = "Size:";
                            snameDlg.Owner = MainWindow.main;
                            snameDlg.ShowDialog();

                            if (NameDialog.cancelled) return;

                            // Input "500" gives fparams ["500", current time in milliseconds].
                            if (long.TryParse(NameDialog.fileName, out long size))
                            {
                                intrinsic = new SIntrinsic();
                                intrinsic.function = "random";
                                intrinsic.fparams.Add(size.ToString());
                                // Ticks count 100-nanosecond units, so dividing by 10000 gives
                                // milliseconds.
                                intrinsic.fparams.Add((DateTime.Now.Ticks / 10000).ToString());
                            }
                        }
                        break;
                    case "RANDOM%":
                        {
                            NameDialog snameDlg = new NameDialog(true);
                            snameDlg.Title = "Random Pecent";
                            snameDlg.lblName.Content = "Percent:";
                            snameDlg.Owner = MainWindow.main;
                            snameDlg.ShowDialog();

                            if (NameDialog.cancelled) return;

                            // double.TryParse reads the text in the user's current culture; the
                            // percent is sent in the invariant culture so its format does not vary.
                            if (double.TryParse(NameDialog.fileName, out double percent))
                            {
                                intrinsic = new SIntrinsic();
                                intrinsic.function = "random%";
                                intrinsic.fparams.Add(percent.ToString(CultureInfo.InvariantCulture));
                                intrinsic.fparams.Add((DateTime.Now.Ticks / 10000).ToString());
                            }
                        }
                        break;
                    case "SAMPLE":
                        {
                            NameDialog snameDlg = new NameDialog(true);
                            snameDlg.Title = "Sample";
                            snameDlg.lblName.Content = "N:";
                            snameDlg.Owner = MainWindow.main;
                            snameDlg.ShowDialog();

                            if (NameDialog.cancelled) return;

                            // Only the count N is sent; unlike the random cases, no time value is
                            // added.
                            if (long.TryParse(NameDialog.fileName, out long n))
                            {
                                intrinsic = new SIntrinsic();
                                intrinsic.function = "sample";
                                intrinsic.fparams.Add(n.ToString());
                            }
                        }
                        break;
                    case "TOP":
                        {
                            NameDialog snameDlg = new NameDialog(true);
                            snameDlg.Title = "Top Size";
                            snameDlg.lblName.Content = "Size:";
                            snameDlg.Owner = MainWindow.main;
                            snameDlg.ShowDialog();

                            if (NameDialog.cancelled) return;

                            if (long.TryParse(NameDialog.fileName, out long size))
                            {
                                intrinsic = new SIntrinsic();
                                intrinsic.function = "top";
                                intrinsic.fparams.Add(size.ToString());
                            }
                        }
                        break;
                    case "BOTTOM":
                        {
                            NameDialog snameDlg = new NameDialog(true);
                            snameDlg.Title = "Bottom Size";
                            snameDlg.lblName.Content = "Size:";
                            snameDlg.Owner = MainWindow.main;
                            snameDlg.ShowDialog();

                            if (NameDialog.cancelled) return;

                            if (long.TryParse(NameDialog.fileName, out long size))
                            {
                                intrinsic = new SIntrinsic();
                                intrinsic.function = "bottom";
                                intrinsic.fparams.Add(size.ToString());
                            }
                        }
                        break;
                    case "FIRSTDISCRETE":
                        {
                            // First and last discrete send only the chosen field name.
                            FirstDiscreteDialog firstDiscreteDlg = new FirstDiscreteDialog(dataSet.GetResoveTable(), false, false, false, false);
                            firstDiscreteDlg.Owner = MainWindow.main;
                            firstDiscreteDlg.ShowDialog();

                            if (FirstDiscreteDialog.cancelled) return;

                            intrinsic = new SIntrinsic();
                            intrinsic.function = "firstdiscrete";
                            intrinsic.fparams.Add(FirstDiscreteDialog.fieldName);
                        }
                        break;
                    case "LASTDISCRETE":
                        {
                            FirstDiscreteDialog firstDiscreteDlg = new FirstDiscreteDialog(dataSet.GetResoveTable(), false, false, false, false);
                            firstDiscreteDlg.Title = "Last Discrete";
                            firstDiscreteDlg.Owner = MainWindow.main;
                            firstDiscreteDlg.ShowDialog();

                            if (FirstDiscreteDialog.cancelled) return;

                            intrinsic = new SIntrinsic();
                            intrinsic.function = "lastdiscrete";
                            intrinsic.fparams.Add(FirstDiscreteDialog.fieldName);
                        }
                        break;
                    case "HIGHDISCRETE":
                        {
                            FirstDiscreteDialog firstDiscreteDlg = new FirstDiscreteDialog(dataSet.GetResoveTable(), false, true, false, false);
                            firstDiscreteDlg.Title = "High Discrete";
                            firstDiscreteDlg.Owner = MainWindow.main;
                            firstDiscreteDlg.ShowDialog();

                            if (FirstDiscreteDialog.cancelled) return;

                            // High and low discrete send the table name first, then the field
                            // name.
                            intrinsic = new SIntrinsic();
                            intrinsic.function = "highdiscrete";
                            intrinsic.fparams.Add(FirstDiscreteDialog.tableName);
                            intrinsic.fparams.Add(FirstDiscreteDialog.fieldName);
                        }
                        break;
                    case "LOWDISCRETE":
                        {
                            FirstDiscreteDialog firstDiscreteDlg = new FirstDiscreteDialog(dataSet.GetResoveTable(), false, false, true, false);
                            firstDiscreteDlg.Title = "Low Discrete";
                            firstDiscreteDlg.Owner = MainWindow.main;
                            firstDiscreteDlg.ShowDialog();

                            if (FirstDiscreteDialog.cancelled) return;

                            intrinsic = new SIntrinsic();
                            intrinsic.function = "lowdiscrete";
                            intrinsic.fparams.Add(FirstDiscreteDialog.tableName);
                            intrinsic.fparams.Add(FirstDiscreteDialog.fieldName);
                        }
                        break;
                    case "TOPBY":
                        {
                            FirstDiscreteDialog firstDiscreteDlg = new FirstDiscreteDialog(dataSet.GetResoveTable(), false, false, false, true);
                            firstDiscreteDlg.Title = "Top By";
                            firstDiscreteDlg.lbl2Name.Content = "N:";
                            firstDiscreteDlg.lbl2Name.Visibility = Visibility.Visible;
                            firstDiscreteDlg.Owner = MainWindow.main;
                            firstDiscreteDlg.ShowDialog();

                            if (FirstDiscreteDialog.cancelled) return;

                            intrinsic = new SIntrinsic();
                            intrinsic.function = "topby";
                            intrinsic.fparams.Add(FirstDiscreteDialog.fieldName);
                            // Top-by and bottom-by send the field name, then the size the dialog
                            // stored in sizen.
                            intrinsic.fparams.Add(FirstDiscreteDialog.sizen.ToString());
                        }
                        break;
                    case "BOTTOMBY":
                        {
                            FirstDiscreteDialog firstDiscreteDlg = new FirstDiscreteDialog(dataSet.GetResoveTable(), false, false, false, true);
                            firstDiscreteDlg.Title = "Bottom By";
                            firstDiscreteDlg.lbl2Name.Content = "N:";
                            firstDiscreteDlg.lbl2Name.Visibility = Visibility.Visible;
                            firstDiscreteDlg.Owner = MainWindow.main;
                            firstDiscreteDlg.ShowDialog();

                            if (FirstDiscreteDialog.cancelled) return;

                            intrinsic = new SIntrinsic();
                            intrinsic.function = "bottomby";
                            intrinsic.fparams.Add(FirstDiscreteDialog.fieldName);
                            intrinsic.fparams.Add(FirstDiscreteDialog.sizen.ToString());
                        }
                        break;
                }

                if (intrinsic != null)
                {
                    dataSet.AddIntrinsic("or", intrinsic); //add as OR, wouldnt make sense as AND or REMOVE
                    Calculate();
                }
            }
        }

        /// <summary>
        /// Returns only the set's own serialization, without the "lblCount" key that history
        /// snapshots carry.
        /// </summary>
        internal BsonDocument Serialize()
        {
            return dataSet.Serialize();
        }

        /// <summary>
        /// Selecting all text means the first keystroke replaces the whole name; an empty box skips
        /// the selection and only takes focus.
        /// </summary>
        internal void EditAndFocus()
        {
            lblName.IsReadOnly = false;

            if (lblName.Text.Length > 0)
            {
                lblName.SelectionStart = 0;
                lblName.SelectionLength = lblName.Text.Length;
            }

            lblName.Focus();
        }

        /// <summary>
        /// Points the set at the given table and recounts, which records a history entry.
        /// </summary>
        internal void ResolveTo(RTable rTable)
        {
            dataSet.ResolveTo(rTable);
            Calculate();
        }

        /// <summary>
        /// Needs at least two entries because the newest one is the current state: history [A, B,
        /// C] becomes [A, B] and the set is rebuilt from B. The first entry is never removed. No
        /// Calculate runs, so no entry is added, and the label takes the stored text. Any exception
        /// is swallowed; if the rebuild throws after the removal, the entry is gone and dataSet
        /// stays as it was.
        /// </summary>
        internal void Undo()
        {
            try
            {
                if (history.Count >= 2)
                {
                    history.RemoveAt(history.Count - 1);

                    BsonDocument histEntry = history[history.Count - 1];

                    dataSet = new TargetSet(histEntry);

                    if (histEntry.Contains("lblCount"))
                    {
                        lblCount.Content = histEntry["lblCount"].ToString();
                    }
                }
            }
            catch {}
        }

        private void lblName_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the preview drag-over handled stops the text box from handling the drag
            // itself.
            e.Handled = true;
        }

        /// <summary>
        /// Returns "table : text" for a set whose text form is not empty after trailing whitespace
        /// is trimmed, and null otherwise.
        /// </summary>
        internal string Describe()
        {
            string display = BTools.TrimEndWhiteSpace(dataSet.GetAsString(0));

            if (display != "")
            {
                return dataSet.GetResoveTable() + " : " + display;
            }

            return null;
        }

        private void lblName_KeyUp(object sender, KeyEventArgs e)
        {
            // Every key release copies the box text into the set's name; the name field on this
            // control is left unchanged.
            dataSet.name = lblName.Text;
        }
    }
}
