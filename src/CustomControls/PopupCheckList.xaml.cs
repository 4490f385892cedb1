/*
 * Shows a modal check list over a list of strings and returns what the user checked. Each public
 * entry point turns its input into string values and optional pre-checked strings, then calls the
 * shared private Select. Select builds the window, shows it modally and reads the checked items
 * only when OK closed it. The entry point then maps those strings back to its own result type. The
 * cancelled flag starts true and only the OK button clears it, so closing the window any other way
 * counts as a cancel.
 */
using System.Collections.Generic;
using System.Windows;
using MelvaVex.CustomControls;

namespace MelvaVex
{
    /// <summary>
    /// A modal pick list: the user checks values and confirms. Each Select method returns the
    /// checked values, or null when the user cancels.
    /// </summary>
    public partial class PopupCheckList : Window
    {
        private static readonly string[] numericTypes = { "integer", "longinteger", "double", "float", "decimal", "real", "numeric", "number" };
        private bool cancelled = true;

        private PopupCheckList(List<string> values, List<string> selected)
        {
            InitializeComponent();
            UISystem.Style(this);
            lstValues.PopulateWithValues(values);
            lstValues.SetSelectedItems(selected);
        }

        private static List<string> Select(List<string> values, List<string> selected, Window owner, string title)
        {
            // A null value list is replaced by an empty one before the window is built, while
            // selected is passed through unchanged, null included.
            PopupCheckList dlg = new PopupCheckList(values ?? new List<string>(), selected);
            dlg.Title = title;
            // Without an owner the main window is used; any exception from setting Owner is
            // swallowed, and the dialog then shows unowned.
            try { dlg.Owner = owner ?? MainWindow.main; } catch { }
            dlg.ShowDialog();
            return dlg.cancelled ? null : dlg.lstValues.GetSelectedItems();
        }

        public static List<string> SelectFromStringValues(List<string> values)
        {
            return Select(values, null, null, "Select");
        }

        public static List<object> SelectFromFieldValues(List<string> values, List<object> selected = null)
        {
            List<string> pre = new List<string>();
            // Pre-checked objects are matched as text, so each goes in by its ToString result, and
            // a null entry stays null.
            foreach (object v in selected ?? new List<object>())
                pre.Add(v?.ToString());
            List<string> picked = Select(values, pre, null, "Select Values");
            // The result holds the picked strings as objects, not the objects passed in selected.
            return picked == null ? null : new List<object>(picked);
        }

        public static List<string> SelectFromProfileList(List<string> profiles, Window owner)
        {
            return Select(profiles, null, owner, "Select Profiles");
        }

        /// <summary>
        /// Offers the table's numeric fields and returns the checked ones as RField objects.
        /// </summary>
        public static List<object> SelectNumericFields(RTable table, bool includeHidden)
        {
            List<RField> fields = new List<RField>();
            foreach (RField f in table.GetSortedFields(includeHidden))
            {
                // The type test ignores case and treats a missing dataType as empty, which is not
                // in the list: "Double" passes, "text" does not.
                if (System.Array.IndexOf(numericTypes, (f.dataType ?? "").ToLower()) >= 0)
                    fields.Add(f);
            }
            List<string> names = new List<string>();
            foreach (RField f in fields)
                names.Add(f.name);
            List<string> picked = Select(names, null, null, "Select Fields");
            if (picked == null)
                return null;
            List<object> result = new List<object>();
            foreach (RField f in fields)
            {
                // Picks map back to fields by name, so when two numeric fields share a name,
                // checking that name returns both.
                if (picked.Contains(f.name))
                    result.Add(f);
            }
            return result;
        }

        private void btnAll_Click(object sender, RoutedEventArgs e)
        {
            lstValues.SelectAll();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            cancelled = false;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            cancelled = true;
            Close();
        }
    }
}
