/*
 * Shows a CreateTableFromWorkbook step in the form and, on OK, writes the form back into a copy of
 * that step. The caller reads the copy from statement once the window closes. The step passed in
 * is only read and never changed, so Cancel has nothing to undo.
 */
using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Edits a CreateTableFromWorkbook step: the workbook, the table and the load options. The
    /// edited step is left in statement; it stays null when cancelled.
    /// </summary>
    public partial class LoadFromExcel : Window
    {
        public BsonDocument statement = null;
        private BsonDocument step;

        public LoadFromExcel(ScriptRunnerControl.ScriptEntry entry)
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            // A missing entry, or an entry without a document, starts a new step that holds only
            // the method. The reads below then return their empty or false defaults.
            step = entry != null && entry.bson != null ? entry.bson : new BsonDocument { { "method", "CreateTableFromWorkbook" } };
            txtFile.Text = step.GetString("filename");
            txtTable.Text = step.GetString("table");
            chkAllString.IsChecked = step.GetBooleanOrFalse("allStringTypes");
            chkIgnoreEmptyRows.IsChecked = step.GetBooleanOrFalse("ignoreEmptyRows");
            chkLeadingZero.IsChecked = step.GetBooleanOrFalse("leadingZeroAsStringType");
            chkTrim.IsChecked = step.GetBooleanOrFalse("trimTrailingSpaces");
            // When the step has no minDiscreteSize, the combo keeps the text it already had.
            if (step.Contains("minDiscreteSize"))
                cboMinDiscrete.Text = step.GetIntegerOrDefault("minDiscreteSize", 1).ToString();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Working on a deep copy keeps every key the form does not show, such as method, while
            // leaving the caller's step untouched.
            BsonDocument doc = step.DeepClone().AsBsonDocument;
            doc["filename"] = txtFile.Text.Trim();
            doc["table"] = txtTable.Text.Trim();
            doc["allStringTypes"] = chkAllString.IsChecked == true;
            doc["ignoreEmptyRows"] = chkIgnoreEmptyRows.IsChecked == true;
            doc["leadingZeroAsStringType"] = chkLeadingZero.IsChecked == true;
            doc["trimTrailingSpaces"] = chkTrim.IsChecked == true;
            // The combo must hold a whole number, because int.Parse reads it before statement is
            // set.
            doc["minDiscreteSize"] = int.Parse(cboMinDiscrete.Text);
            statement = doc;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            statement = null;
            Close();
        }
    }
}
