using MelvaVex.Proxy;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Shows the values of the selected field with their counts: the field's value profile, asked
    /// of the server for the active project when the selection changes.
    /// </summary>
    public partial class FieldValueControl : UserControl
    {
        private static int MAX_VALUES = 256;
        private string selected = "";

        public FieldValueControl()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        public void Reset()
        {
            selected = "";
            lblField.Content = "";
            dtgValues.ItemsSource = null;
        }

        /// <summary>
        /// An empty table or field clears the view. The profile runs off the UI thread; a result
        /// that arrives after a newer selection is dropped.
        /// </summary>
        public void SelectionChangedEvent(string table, string field)
        {
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(field))
            {
                Reset();
                return;
            }

            string entity = table + "." + field;
            selected = entity;
            lblField.Content = entity;
            dtgValues.ItemsSource = null;
            string project = UISystem.activeproject;

            Task.Factory.StartNew(() =>
            {
                AGenProfile profile = null;
                try
                {
                    profile = API.Profile(project, entity, 0, null, false, 0, MAX_VALUES);
                    profile.Execute();
                }
                catch
                {
                    profile = null;
                }

                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (selected != entity)
                        return;
                    if (profile != null && profile.success == true && profile.model != null)
                        dtgValues.ItemsSource = profile.model.GetDataTableExcel().DefaultView;
                }));
            });
        }
    }
}
