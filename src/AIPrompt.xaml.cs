/*
 * A window that turns a typed command into results in one of two ways. The command path sends the
 * text through API.ProcessTextCommand and lays out the pipe-delimited reply in the dtgOutput grid.
 * The Go path loads the "GenProfile" definition, has GeminiService generate a command and has
 * CommandValidator check it, then shows the result as indented JSON. Input can also come from a
 * script through Run, or from dragging fields and tables onto the text box, which builds "verify
 * [name]" text. The text box stays disabled while a command is in flight, and closing the window
 * hands focus back to the main window.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BCommon;
using MelvaVex.Models;
using MelvaVex.Services;
using MelvaVex.Proxy;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for AIPrompt.xaml
    /// </summary>
    public partial class AIPrompt : Window
    {
        private readonly GeminiService _geminiService;
        private readonly ApiDefinitionRepository _definitionRepository;
        private readonly CommandValidator _validator;
        public AIPrompt()
        {
            InitializeComponent();

            string apiKey = Environment.GetEnvironmentVariable("GEMINI_API_KEY");

            // A missing key only warns; construction goes on with an empty key, so the window
            // still opens and any exception on the Go path is shown by btnGo_Click's catch block.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                MessageBox.Show("Please set the GEMINI_API_KEY environment variable.", "Missing API Key", MessageBoxButton.OK);
            }

            _geminiService = new GeminiService(new HttpClient(), apiKey ?? "", "gemini-2.5-flash");
            _definitionRepository = new ApiDefinitionRepository(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiDefinitions"));
            _validator = new CommandValidator();
            // Hooked here so that every way of closing, whether buttons, Escape or the caption,
            // returns focus to MainWindow.main.
            Closing += FormClosing;
        }
        #region method overrides
        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.main.Focus();
        }
        private void txtInput_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }

        #endregion

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Locks the input and empties the grid before sending, so stale rows are never shown
        /// beside a new command; the callback undoes the lock.
        /// </summary>
        public void ProcessCommand()
        {
            string textinput = this.txtInput.Text;
            this.txtInput.IsEnabled = false;
            dtgOutput.CanUserSortColumns = false;
            dtgOutput.ItemsSource = null;
            dtgOutput.Items.Clear();
            // The callback fills the grid whenever a response exists, even if the call also
            // reports failure, and re-enables the input in every case.
            API.ProcessTextCommand(textinput,
                (ABase _call) =>
                {
                    AProcessTextCommand call = (AProcessTextCommand)_call;
                    if (call.response != null)
                    {
                        FillGrid(call);
                        this.txtInput.IsEnabled = true;
                        this.txtInput.Focus();
                    }
                    if (!call.Succeeded())
                    {
                        MessageDialog.Show("", "Error processing command\r\n" + call.ReportErrors(""));
                    }
                    this.txtInput.IsEnabled = true;
                    this.txtInput.Focus();
                }
            );
        }
        /// <summary>
        /// Parses "result" in one of two shapes. A single non-empty token becomes a one-cell
        /// "Result" table. Otherwise the first token is the field count N, the next N tokens are
        /// column names, and the rest fill rows N at a time. For example, "2|Name|Age|a|1|b|2"
        /// gives 7 tokens and rows = (7-2-1)/2 = 2, with row 0 read from indices 3 and 4 and row 1
        /// from 5 and 6.
        /// </summary>
        private void FillGrid(AProcessTextCommand call)
        {
            try
            {
                dtgOutput.ItemsSource = null;
                dtgOutput.Items.Clear();
                string[] arguments = call.response["result"].AsString.Split('|');
                DataTable data = new DataTable();
                int fieldcount = 0;
                // An empty result splits to [""] and falls into the else branch, where
                // Convert.ToInt32("") throws and the catch leaves the grid empty.
                if (arguments.Length == 1 && arguments[0].Length > 0)
                {
                    data.Columns.Add("Result");
                    data.Rows.Add(arguments[0]);
                    fieldcount = 1;
                }
                else
                {
                    int index = 0;
                    fieldcount = Convert.ToInt32(arguments[index++]);
                    // Integer division drops trailing tokens that don't make a full row; a count
                    // of 0 divides by zero and is caught below.
                    int rows = (arguments.Length - fieldcount - 1) / fieldcount;
                    for (int i = 0; i < fieldcount; i++)
                    {
                        // DataTable rejects duplicate column names, so each name goes through
                        // BTools.UniqueLabel against the columns already added.
                        data.Columns.Add(BTools.UniqueLabel(data.Columns, arguments[i + 1]));
                        index++;
                    }
                    var rowarray = new object[fieldcount];
                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < fieldcount; j++)
                        {
                            rowarray[j] = arguments[fieldcount * i + (j + fieldcount + 1)];
                        }
                        data.Rows.Add(rowarray);
                    }
                }
                this.dtgOutput.ItemsSource = data.DefaultView;
                // A table whose first column is "Command" gets cell-level selection; any other
                // table allows mixed selection.
                if (data.Columns.Count > 0 && data.Columns[0].ColumnName == "Command")
                {
                    this.dtgOutput.SelectionUnit = Telerik.Windows.Controls.GridView.GridViewSelectionUnit.Cell;
                }
                else
                {
                    this.dtgOutput.SelectionUnit = Telerik.Windows.Controls.GridView.GridViewSelectionUnit.Mixed;
                }
            }
            catch
            {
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
            this.Close();
        }
        /// <summary>
        /// Enter on the exact, case-sensitive text "enable script" re-enables the current script
        /// runner instead of sending a command.
        /// </summary>
        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e != null && e.Key == Key.Enter)
            {
                if(txtInput.Text == "enable script")
                {
                    if(ScriptRunnerControl.current != null) ScriptRunnerControl.current.IsEnabled = true;
                }
                else if (txtInput.Text != "")
                {
                    ProcessCommand();
                }
                else
                {
                    MessageDialog.Show("", "No command specified");
                }

            }

        }
        #region run from script
        /// <summary>
        /// Used by scripts; it replaces whatever the user typed and is ignored while the window is
        /// disabled or when v is empty.
        /// </summary>
        internal void Run(string v)
        {
            if (this.IsEnabled && v != "")
            {
                this.txtInput.Text = v;
                ProcessCommand();
            }
        }
        #endregion
        /// <summary>
        /// Bracketed name of the field most recently dropped, so the next field drop can replace it
        /// in place rather than append.
        /// </summary>
        private string lastPastedField;
        #region drag and drop

        /// <summary>
        /// An empty box is seeded with "verify ". A box starting with "verify" is then rewritten to
        /// "verify [name]", dropping any earlier text. Otherwise, if the last dropped field still
        /// appears, every occurrence of it is swapped; if not, the name is inserted at the caret
        /// through the clipboard, which overwrites the user's clipboard. Table drops never update
        /// lastPastedField, and exceptions are swallowed.
        /// </summary>
        private void txtInput_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (GlobalDrag.IsField())
                {
                    if (txtInput.Text == "")
                    {
                        txtInput.Text = "verify ";
                    }
                    var dragfield = GlobalDrag.AsField().FieldObject;
                    if (txtInput.Text.StartsWith("verify"))
                    {
                        lastPastedField = "[" + dragfield.GetExtendedName() + "]";
                        txtInput.Text = "verify [" + dragfield.GetExtendedName() + "]";
                    }
                    else if (lastPastedField != null && txtInput.Text.Contains(lastPastedField))
                    {
                        txtInput.Text = txtInput.Text.Replace(lastPastedField, "[" + dragfield.GetExtendedName() + "]");
                        lastPastedField = "[" + dragfield.GetExtendedName() + "]";
                    }
                    else
                    {
                        lastPastedField = "[" + dragfield.GetExtendedName() + "]";
                        Clipboard.SetDataObject("[" + dragfield.GetExtendedName() + "]");
                        txtInput.Paste();
                    }

                    txtInput.Focus();
                }
                else if (GlobalDrag.IsTable())
                {
                    if (txtInput.Text == "")
                    {
                        txtInput.Text = "verify ";
                    }
                    var dragtable = GlobalDrag.AsTable().TableObject;
                    if (txtInput.Text.StartsWith("verify"))
                    {
                        txtInput.Text = "verify [" + dragtable.name + "]";
                    }
                    else
                    {
                        Clipboard.SetDataObject("[" + dragtable.name + "]");
                        txtInput.Paste();
                    }

                    txtInput.Focus();
                }
            }
            catch { }
        }
        /// <summary>
        /// Marking the event handled stops the TextBox's own text drag handling from refusing these
        /// drags before txtInput_Drop runs.
        /// </summary>
        private void txtInput_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        #endregion

        /// <summary>
        /// async void: the button stays disabled until the finally block, so a second request can't
        /// start while one is pending.
        /// </summary>
        private async void btnGo_Click(object sender, RoutedEventArgs e)
        {
            // Disable button while processing
            btnGo.IsEnabled = false;
            lblOutput.Content = "Generating...";

            try
            {
                // 1. Load the definition
                ApiDefinition definition = _definitionRepository.Load("GenProfile");

                // 2. Generate
                GeneratedCommand result = await _geminiService.GenerateProfileCommandAsync(
                    txtInput.Text,
                    definition);

                // 3. Validate ground truth
                var validationErrors = _validator.Validate(result);

                // On validation failure the JSON is still shown, so the user can see which parts
                // the errors refer to.
                if (validationErrors.Count > 0)
                {
                    txtOutput.Text = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
                    lblOutput.Content = "Generated, but validation failed.";
                    MessageBox.Show(string.Join(Environment.NewLine, validationErrors),
                        "Validation Errors", MessageBoxButton.OK);
                }
                else
                {
                    txtOutput.Text = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
                    lblOutput.Content = "Success.";
                }
            }
            catch (Exception ex)
            {
                lblOutput.Content = "Failed.";
                // The full exception text, stack included, goes to the output box for load,
                // generation or validation failures.
                txtOutput.Text = (ex.ToString());
            }
            finally
            {
                btnGo.IsEnabled = true;
            }
        }
    }
}
