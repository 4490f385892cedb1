/*
 * Keeps an ordered list of field names for a request form and shows it in a list box on the setup
 * panel; the list box accepts drops, and a Remove button sits beside it. A drop adds the new
 * fields, rebuilds the list box through ShowSetup and then calls Calculate, while Remove only
 * rebuilds the list box. The list is stored in and read from the definition's "fields" array, and
 * a change to the data set's base filter also calls Calculate.
 */
using BCommon;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// A tool over a list of fields (FMultiProfile, FMultiFieldStats): fields are dropped on the
    /// field list, and the list is saved with the report.
    /// </summary>
    public abstract class FieldListFormControl : RequestFormControl
    {
        /// <summary>
        /// The list box is only a copy of this list, rebuilt by ShowSetup after each change.
        /// </summary>
        protected List<string> fields = new List<string>();
        private readonly ListBox lstFields = new ListBox { MinWidth = 200, MinHeight = 26, Margin = new Thickness(2), AllowDrop = true };

        protected FieldListFormControl(string title, Report report) : base(title, report)
        {
            setupPanel.Children.Add(new Label { Content = "Fields:", VerticalAlignment = VerticalAlignment.Center });
            setupPanel.Children.Add(lstFields);
            Button remove = new Button { Content = "Remove", Margin = new Thickness(2) };
            setupPanel.Children.Add(remove);
            lstFields.Drop += Fields_Drop;
            remove.Click += (s, e) =>
            {
                if (lstFields.SelectedItem is string f)
                {
                    // Removes the first matching name; unlike a drop, this does not call
                    // Calculate.
                    fields.Remove(f);
                    ShowSetup();
                }
            };
            dataSetBox.SetBaseFilterChanged(Calculate);
        }

        private void Fields_Drop(object sender, DragEventArgs e)
        {
            List<string> dropped = DroppedFields();
            // A null result leaves the event unhandled and the list unchanged.
            if (dropped == null)
                return;
            e.Handled = true;
            foreach (string f in dropped)
            {
                // Names already in the list are skipped, so dropping the same field twice keeps a
                // single entry in its first position.
                if (!fields.Contains(f))
                    fields.Add(f);
            }
            ShowSetup();
            Calculate();
        }

        protected override void ShowSetup()
        {
            lstFields.Items.Clear();
            foreach (string f in fields)
                lstFields.Items.Add(f);
        }

        protected override void WriteDefinition(BsonDocument def)
        {
            def["fields"] = new BsonArray(fields);
        }

        protected override void ReadDefinition(BsonDocument def)
        {
            // Replaces the whole list; the list box is not rebuilt here.
            fields = BMongoTools.BsonStringArrayToList(def, "fields");
        }
    }
}
