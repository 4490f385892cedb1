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
    public class FMultiProfile : FieldListFormControl
    {
        public FMultiProfile() : this(null)
        {
        }

        /// <summary>
        /// The options every field's profile takes (row limit, its mode, sort), set in the options
        /// dialog, whose name is the tool's title.
        /// </summary>
        private AGenProfile options = new AGenProfile { name = "Field Profiles" };

        public FMultiProfile(Report report) : base("Field Profiles", report)
        {
            Button btnOptions = new Button { Content = "Options", Margin = new Thickness(2) };
            setupPanel.Children.Add(btnOptions);
            btnOptions.Click += (s, e) =>
            {
                MultiProfileOptions dlg = new MultiProfileOptions(options) { Owner = MainWindow.main };
                dlg.ShowDialog();
                if (!dlg.hasChanged)
                    return;
                if (options.name != "")
                    IFCSetTitle(options.name);
                Calculate();
            };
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
                p.sortMode = options.sortMode;
                p.rowLimitMode = options.rowLimitMode;
                p.limitRows = options.limitRows;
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
            base.WriteDefinition(def);
            def["options"] = options.Serialize();
        }

        protected override void ReadDefinition(BsonDocument def)
        {
            base.ReadDefinition(def);
            if (def.Contains("options") && def["options"].IsBsonDocument)
                options = AGenProfile.Create(def["options"].AsBsonDocument);
        }
    }
}
