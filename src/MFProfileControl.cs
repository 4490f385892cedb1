using MelvaVex.BCommon;
using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// A multi-field profile: the profile of several dropped fields side by side, with its own
    /// options dialog (totals, model timeout and process order).
    /// </summary>
    public class MFProfileControl : FProfileControl
    {
        /// <summary>
        /// A data set offered by name in the profile's filter lists.
        /// </summary>
        public class NamedFilter
        {
            public string name;
            public BsonDocument dataSet;

            public override string ToString()
            {
                return name;
            }
        }

        public MFProfileControl() : base()
        {
        }

        public MFProfileControl(Report _report) : base(_report)
        {
        }

        protected override bool ShowOptions()
        {
            MFProfileOptions dlg = new MFProfileOptions(this);
            dlg.Owner = MainWindow.main;
            dlg.ShowDialog();
            return dlg.hasChanged;
        }

        /// <summary>
        /// The project's programmed data models changed: a shown result is calculated again.
        /// </summary>
        internal void ProgramedDataModelsChanged()
        {
            if ((this as IEmbeddedDisplayControl).GetModel() != null)
                Calculate();
        }
    }
}
