/*
 * A profile control that adds three index settings to the profile it inherits: show empty rows,
 * composite, and exclude nulls from combined totals. The check boxes feed the server call built by
 * NewCall and are written to and read from a report definition under matching keys, while the
 * SetConstructed methods set inherited fields directly.
 */
using MongoDB.Bson;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// An index profile: the profile of the dropped dimensions, with the show-empty, composite and
    /// exclude-nulls settings on the form and its own options dialog.
    /// </summary>
    public class IProfileControl : FProfileControl
    {
        public IProfileControl() : base()
        {
            ShowIndexSettings();
        }

        public IProfileControl(Report _report) : base(_report)
        {
            ShowIndexSettings();
        }

        /// <summary>
        /// Both constructors call this, so the three check boxes show whichever way the control is
        /// made.
        /// </summary>
        private void ShowIndexSettings()
        {
            chkShowEmpty.Visibility = Visibility.Visible;
            chkComposite.Visibility = Visibility.Visible;
            ExcludeNullsFromCombinedTotals.Visibility = Visibility.Visible;
        }

        protected override bool ShowOptions()
        {
            IProfileOptions dlg = new IProfileOptions(this);
            dlg.Owner = MainWindow.main;
            dlg.ShowDialog();
            return dlg.hasChanged;
        }

        protected override Proxy.AGenProfile BuildCall(BsonDocument useDataSet)
        {
            // The field is refreshed from the check box before the base builds the call, because
            // NewCall reads the field rather than the check box.
            showEmptyOrNullRows = chkShowEmpty.IsChecked == true;
            return base.BuildCall(useDataSet);
        }

        protected override Proxy.AGenProfile NewCall()
        {
            return new Proxy.AIProfile
            {
                showEmptyOrNullRows = showEmptyOrNullRows,
                composite = chkComposite.IsChecked == true,
                excludeNullsFromCombinedTotals = ExcludeNullsFromCombinedTotals.IsChecked == true
            };
        }

        protected override void WriteDefinition(BsonDocument def)
        {
            def["showEmpty"] = chkShowEmpty.IsChecked == true;
            def["composite"] = chkComposite.IsChecked == true;
            def["excludeNullsFromCombinedTotals"] = ExcludeNullsFromCombinedTotals.IsChecked == true;
        }

        protected override void ReadDefinition(BsonDocument def)
        {
            // A definition without these keys loads with all three boxes unchecked.
            chkShowEmpty.IsChecked = def.GetValue("showEmpty", false).ToBoolean();
            chkComposite.IsChecked = def.GetValue("composite", false).ToBoolean();
            ExcludeNullsFromCombinedTotals.IsChecked = def.GetValue("excludeNullsFromCombinedTotals", false).ToBoolean();
        }

        /// <summary>
        /// Adds a dimension; outside a report's construction it shows at once and is calculated
        /// when the control is shown.
        /// </summary>
        public void AddConstructedDimension(string field)
        {
            // A field already listed is not added a second time.
            if (!fields.Contains(field))
                fields.Add(field);
            if (constructing)
                return;
            ShowFields();
            // The calculation waits for Loaded, so it runs once the control is on screen rather
            // than at once.
            Loaded += (s, e) => Calculate();
        }

        public void SetConstructedHorizontalLegend()
        {
            horizontalLegend = true;
        }

        /// <summary>
        /// The profile counts at the given table.
        /// </summary>
        public void SetConstructedResolveTo(string table)
        {
            countAtTable = table;
        }

        public void SetConstructedSortMode(int mode)
        {
            sortMode = mode;
        }
    }
}
