/*
 * Lets the user type a text command, sends it through API.ProcessTextCommand and shows the '|'
 * separated result in the dtgOutput grid. Enter, the execute button and Run all lead to
 * ProcessCommand. ProcessCommand locks the input box and clears the grid before the call, and its
 * callback passes the response to FillGrid. Dragging a field or table onto the input box puts a
 * bracketed name into the command text. lastPastedField remembers the last inserted field name so
 * that a later drop can swap it out.
 */
using BCommon;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;
using System.Data;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.ComponentModel;

namespace MelvaVex 
{
    public partial class ProcessTextCommand : Window 
    {
        /// <summary>
        /// Bracketed field name from the most recent field drop; a later drop replaces this text in
        /// the box instead of inserting a second name.
        /// </summary>
        private string lastPastedField;

         public ProcessTextCommand()
        {
            InitializeComponent();
            UISystem.Style(this);

            Login.Scale(this, gmain);
            txtInput.Text = "";
            // Hands focus back to the main window each time this window closes.
            Closing += FormClosing;
            txtInput.Focus();
        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }

        private void txtInput_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void ProcessCommand()
        {
            string cmd = txtInput.Text;

            // Locking the box keeps a second command from being started while this one is pending;
            // the callback below unlocks it.
            txtInput.IsEnabled = false;
            dtgOutput.CanUserSortColumns = false;
            dtgOutput.ItemsSource = null;
            dtgOutput.Items.Clear();

            API.ProcessTextCommand(cmd, delegate (ABase _call)
            {
                AProcessTextCommand call = (AProcessTextCommand)_call;
                // A response is shown even when the call also reports failure, so output and the
                // error dialog can both appear.
                if (call.response != null)
                {
                    FillGrid(call);

                    txtInput.IsEnabled = true;
                    txtInput.Focus();
                }

                if (!call.Succeeded())
                {
                    MessageDialog.Show("", "Error processing command\r\n" + call.ReportErrors(""));
                }

                // Unlocks the box after both the success and the failure paths.
                txtInput.IsEnabled = true;
                txtInput.Focus();
            });
        }

        private void FillGrid(AProcessTextCommand call)
        {
            try
            {
                dtgOutput.ItemsSource = null;
                dtgOutput.Items.Clear();

                // The result is one string: either a single value, or a column count, that many
                // column names and then the cell values, all separated by '|'.
                string list = call.response["result"].AsString;

                string[] cells = list.Split('|');
                
                DataTable data = new DataTable();

                int count = 0;

                // A lone non-empty piece becomes a one-column 'Result' table. An empty result
                // string also splits into one piece but falls to the else branch, where converting
                // it to a number throws and the catch leaves the grid empty.
                if (cells.Length == 1 && cells[0].Length > 0)
                {
                    data.Columns.Add("Result");
                    data.Rows.Add(cells[0]);
                    count = 1;
                }
                else
                {
                    int index = 0;
                    count = Convert.ToInt32(cells[index++]);
                    // Rows are the pieces left after the count and the names, divided by the
                    // column count; integer division drops trailing cells that do not fill a row.
                    // Example: '2|A|B|1|2|3|4' gives 7 pieces, count 2, rows (7-2-1)/2 = 2.
                    int rows = (cells.Length - count - 1) / count;

                    for (int c = 0; c < count; c++)
                    {
                        // DataTable rejects duplicate column names, so each header is passed
                        // through BTools.UniqueLabel together with the columns already added.
                        data.Columns.Add(BTools.UniqueLabel(data.Columns, cells[c + 1]));
                        index++;
                    }

                    // One array is reused for every row, since Rows.Add copies its values into a
                    // new DataRow.
                    object[] line = new object[count];
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < count; c++)
                        {
                            // Cell data starts after the count and the names, at index count+1.
                            // With count 2, row 1, column 0 reads cells[2*1 + 0 + 3] = cells[5].
                            line[c] = cells[count * r + (c + count + 1)];
                        }
                        data.Rows.Add(line);
                    }
                }

                dtgOutput.ItemsSource = data.DefaultView;

                // A first column named 'Command' switches the grid to per-cell selection; any
                // other result allows mixed row and cell selection.
                if (data.Columns.Count > 0 && data.Columns[0].ColumnName == "Command")
                    dtgOutput.SelectionUnit = GridViewSelectionUnit.Cell;
                else
                    dtgOutput.SelectionUnit = GridViewSelectionUnit.Mixed;
            }
            catch
            {
                // Any parse or conversion failure leaves the grid empty without telling the user.
                dtgOutput.ItemsSource = null;
            }
        }

        private void btnExecute_Click(object sender, RoutedEventArgs e)
        {
            if (txtInput.Text != "")
            {
                ProcessCommand();
            }
            else
            {
                MessageDialog.Show("", "No command specified");
            }
        }

        public void forward(string request, string response, long ms)
        {
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e!=null&&e.Key == Key.Enter)
            {
                // 'enable script' is handled here: it re-enables the current script runner, if
                // there is one, and is not sent as a command.
                if (txtInput.Text == "enable script")
                {
                    if (ScriptRunnerControl.current != null)
                        ScriptRunnerControl.current.IsEnabled = true;
                    return;
                }
                if (txtInput.Text != "")
                {
                    ProcessCommand();
                }
                else
                {
                    MessageDialog.Show("", "No command specified");
                }
            }
        }

        internal void Run(string v)
        {
            // Ignored while the window is disabled or when given an empty string; otherwise the
            // text replaces whatever is in the box.
            if (IsEnabled&&v!="")
            {
                txtInput.Text = v;
                ProcessCommand();
            }

        }

        private void txtInput_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (GlobalDrag.IsField())
                {
                    // An empty box is seeded with 'verify ', so it takes the StartsWith branch
                    // below.
                    if (txtInput.Text == "")
                    {
                        txtInput.Text = "verify ";
                    }
                    RField dragable = GlobalDrag.AsField().FieldObject;
                    // For a verify command the whole text is rebuilt around the dropped field, so
                    // it holds one name only.
                    if (txtInput.Text.StartsWith("verify"))
                    {
                        lastPastedField = "[" + dragable.GetExtendedName() + "]";
                        txtInput.Text = "verify [" + dragable.GetExtendedName() + "]";
                    } else if(lastPastedField != null && txtInput.Text.Contains(lastPastedField))
                    {
                        // Replace swaps every occurrence of the previous field's bracketed name
                        // for the new one.
                        txtInput.Text =txtInput.Text.Replace(lastPastedField, "[" + dragable.GetExtendedName() + "]");
                        lastPastedField = "[" + dragable.GetExtendedName() + "]";

                    }
                    else
                    {
                        lastPastedField = "[" + dragable.GetExtendedName() + "]";
                        // Otherwise the name is placed on the clipboard and pasted at the caret,
                        // replacing any selected text and overwriting what the clipboard held
                        // before.
                        Clipboard.SetDataObject("[" + dragable.GetExtendedName() + "]");
                        txtInput.Paste();
                    }
                    txtInput.Focus();
                }
                else 
                if (GlobalDrag.IsTable())
                {
                    if (txtInput.Text == "")
                    {
                        txtInput.Text = "verify ";
                    }
                    RTable table = GlobalDrag.AsTable().TableObject;
               

                    // Tables follow the same rules as fields but leave lastPastedField alone, so a
                    // later field drop outside a verify command can still replace the earlier
                    // field name.
                    if (txtInput.Text.StartsWith("verify"))
                    {
                        txtInput.Text = "verify [" + table.name + "]";
                    }
                    else
                    {
                        Clipboard.SetDataObject("[" + table.name + "]");
                        txtInput.Paste();
                    }
                    txtInput.Focus();
                }
            }
            catch
            {
            }
        }

        private void txtInput_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the preview drag-over as handled stops the text box's own drag-over handling
            // for this drag.
            e.Handled = true;
        }
    }
}
