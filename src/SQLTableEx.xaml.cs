using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Edits an RDBImporter step (a table imported from a relational database) as its JSON. The
    /// edited step is left in combined; it stays null when cancelled.
    /// </summary>
    public partial class SQLTableEx : Window
    {
        public BsonDocument combined = null;

        public SQLTableEx(ScriptRunnerControl.ScriptEntry entry)
        {
            InitializeComponent();
            UISystem.Style(this);
            if (entry != null && entry.bson != null)
                txtStep.Text = BTools.PrettyPrint(entry.bson);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            BsonDocument doc = BMongoTools.Serialize(txtStep.Text);
            if (doc == null)
            {
                MessageDialog.Show(Title, "The step is not a JSON document");
                return;
            }
            combined = doc;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            combined = null;
            Close();
        }
    }
}
