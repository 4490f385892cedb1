using BCommon;
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Edits a CreateTable step (a new table and its fields) as its JSON. The
    /// edited step is left in create; it stays null when cancelled.
    /// </summary>
    public partial class CreateTable : Window
    {
        public BsonDocument create = null;

        public CreateTable(ScriptRunnerControl.ScriptEntry entry)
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
            create = doc;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            create = null;
            Close();
        }
    }
}
