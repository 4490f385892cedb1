// Stand-in for Telerik UI for WPF (grid columns), which no package registry here serves. The
// columns are WPF DataGrid columns: a column's DataMemberBinding is its DataGrid binding.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telerik.Windows.Controls
{
    /// <summary>Base of the grid's columns; IsVisible shows or hides the column.</summary>
    public abstract class GridViewColumn : DataGridTextColumn
    {
        public bool IsVisible
        {
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool IsFilterable { get; set; } = true;
    }

    /// <summary>A text column bound through DataMemberBinding; DataFormatString formats the shown value.</summary>
    public class GridViewDataColumn : GridViewColumn
    {
        private string dataFormatString;

        public Binding DataMemberBinding
        {
            get { return Binding as Binding; }
            set
            {
                Binding = value;
                ApplyFormat();
            }
        }

        public string DataFormatString
        {
            get { return dataFormatString; }
            set
            {
                dataFormatString = value;
                ApplyFormat();
            }
        }

        private void ApplyFormat()
        {
            if (Binding is Binding binding && !string.IsNullOrEmpty(dataFormatString) && binding.StringFormat == null)
            {
                binding.StringFormat = dataFormatString;
            }
        }
    }

    public enum GridViewEditTriggers
    {
        CellClick,
    }

    /// <summary>
    /// A check box column. With EditTriggers CellClick or AutoSelectOnEdit one click on the cell
    /// toggles the value; otherwise the cell is edited as any other.
    /// </summary>
    public class GridViewCheckBoxColumn : GridViewColumn
    {
        public Binding DataMemberBinding
        {
            get { return Binding as Binding; }
            set { Binding = value; }
        }

        public bool AutoSelectOnEdit { get; set; }

        public GridViewEditTriggers? EditTriggers { get; set; }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            CheckBox box = MakeCheckBox();
            bool oneClick = EditTriggers == GridViewEditTriggers.CellClick || AutoSelectOnEdit;
            box.IsHitTestVisible = oneClick && !IsReadOnly;
            box.Focusable = false;
            return box;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            return MakeCheckBox();
        }

        private CheckBox MakeCheckBox()
        {
            CheckBox box = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (Binding != null)
            {
                BindingOperations.SetBinding(box, CheckBox.IsCheckedProperty, Binding);
            }
            return box;
        }
    }
}
