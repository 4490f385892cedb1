using BCommon;
using DJServer.BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// Profiles of several fields at once, each field counted on its own, over the data set (or all
    /// records), in one MultiGenProfile job. Fields are dropped on the field list.
    /// </summary>
    public class FMultiProfile : RequestFormControl
    {
        private List<string> fields = new List<string>();
        private readonly ListBox lstFields = new ListBox { MinWidth = 200, MinHeight = 26, Margin = new Thickness(2), AllowDrop = true };

        public FMultiProfile() : this(null)
        {
        }

        public FMultiProfile(Report report) : base("Field Profiles", report)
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
                    fields.Remove(f);
                    ShowSetup();
                }
            };
            dataSetBox.SetBaseFilterChanged(Calculate);
        }

        private void Fields_Drop(object sender, DragEventArgs e)
        {
            List<string> dropped = DroppedFields();
            if (dropped == null)
                return;
            e.Handled = true;
            foreach (string f in dropped)
            {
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

        protected override ABase BuildCall(BsonDocument dataSet)
        {
            if (fields.Count == 0)
                return null;
            List<AGenProfile> profiles = new List<AGenProfile>();
            foreach (string f in fields)
            {
                AGenProfile p = new AGenProfile();
                p.project = UISystem.activeproject;
                p.name = f;
                p.AddFieldEntry(FieldEntry.Create(f));
                profiles.Add(p);
            }
            return new AMultiGenProfile(UISystem.activeproject, profiles, dataSet);
        }

        protected override DataTableModel ModelOf(ABase call)
        {
            return (call as AMultiGenProfile).model;
        }

        protected override void WriteDefinition(BsonDocument def)
        {
            def["fields"] = new BsonArray(fields);
        }

        protected override void ReadDefinition(BsonDocument def)
        {
            fields = BMongoTools.BsonStringArrayToList(def, "fields") ?? new List<string>();
        }
    }
}
