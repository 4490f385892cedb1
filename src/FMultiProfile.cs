using DJServer.BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Collections.Generic;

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

        public FMultiProfile(Report report) : base("Field Profiles", report)
        {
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
    }
}
