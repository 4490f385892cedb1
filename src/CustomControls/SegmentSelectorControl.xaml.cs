/*
 * Builds a two-column grid of segment name and owning table from every table of the loaded
 * database. The grid is rebuilt each time the control becomes visible. Dragging a row far enough
 * with the left button pressed turns it into a TargetSet with one condition, that the segment's
 * field equals 1. That set goes to GlobalDrag before a copy drag starts.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// Lists the saved data sets (segments) of the open project's tables, refreshed whenever the
    /// list is shown. The picked segment is dragged out as a data set: its records, "Table.Name = 1".
    /// </summary>
    public partial class SegmentSelectorControl : UserControl
    {
        private Point dragStart;

        public SegmentSelectorControl()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                Refresh();
        }

        private void Refresh()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Segment");
            table.Columns.Add("Table");
            // With no database loaded the grid is still bound, to an empty two-column view.
            if (UIStructure.database != null)
            {
                foreach (RTable t in UIStructure.database.GetSortedTables())
                {
                    foreach (RField s in t.datasets)
                        table.Rows.Add(s.name, t.name);
                }
            }
            gridSegments.ItemsSource = table.DefaultView;
        }

        private TargetSet SelectedSegment()
        {
            DataRowView v = gridSegments.SelectedItem as DataRowView;
            if (v == null)
                return null;
            TargetSet s = new TargetSet();
            // Column 1 holds the table and column 0 the segment, so table Customers with segment
            // Active gives field Customers.Active with the condition = 1.
            s.AddFieldRow("or", FieldEntry.Create(v.Row[1].ToString() + "." + v.Row[0].ToString()), "=", "1");
            s.setName = v.Row[0].ToString();
            return s;
        }

        private void gridSegments_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The preview event records the press point before the grid handles the click, which
            // is where the drag distance is measured from.
            dragStart = e.GetPosition(this);
        }

        private void gridSegments_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            Point p = e.GetPosition(this);
            // Distance is horizontal plus vertical movement from the press point: 3 right and 4
            // down counts as 7.
            if (Math.Abs(p.X - dragStart.X) + Math.Abs(p.Y - dragStart.Y) < global::BCommon.BTools.MOUSEMOVEDRAGDISTANCE)
                return;
            TargetSet s = SelectedSegment();
            if (s == null)
                return;
            GlobalDrag.SetDraggedObject(this, new GlobalDrag.DraggedTargetSet(s));
            global::BCommon.BTools.DoDragDrop(gridSegments, gridSegments.SelectedItem, DragDropEffects.Copy);
        }
    }
}
