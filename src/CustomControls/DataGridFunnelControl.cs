/*
 * Draws the funnel view on top of the inherited result grid. A scroll viewer holding a stack of
 * bars is added to the base control's main grid, and the display mode decides whether it or the
 * data grid is visible. The bars are rebuilt from nothing whenever the mode changes, a model is
 * set or the viewer's width changes, so no bar survives between builds. SetModel keeps its own
 * reference to the model, because the base class's field is private, and also hands the model to
 * the base grid.
 */
using DJServer.BCommon;
using MongoDB.Bson;
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The result grid of the funnel view. Display mode 0 shows the model as a grid; mode 1 shows it
    /// as a funnel: one centred bar per row, labelled by the first column and as wide as the row's
    /// value (its last numeric column) against the largest value.
    /// </summary>
    public class DataGridFunnelControl : DataGridGraphControl
    {
        /// <summary>
        /// The same model the base grid shows, kept here for BuildFunnel to read; null until
        /// SetModel(model, report) is called.
        /// </summary>
        private DataTableModel funnelModel;
        /// <summary>
        /// 1 shows the funnel; any other value shows the grid and builds no bars.
        /// </summary>
        private int displayMode = 0;
        private StackPanel funnelPanel = new StackPanel();
        private ScrollViewer funnelViewer = new ScrollViewer();

        public DataGridFunnelControl()
        {
            funnelViewer.Content = funnelPanel;
            funnelViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            funnelViewer.Visibility = Visibility.Collapsed;
            Grid.SetRow(funnelViewer, 1);
            // Sits in row 1 of the base control's main grid; SetDisplayMode shows either it or the
            // data grid, never both.
            gmain.Children.Add(funnelViewer);
            // Bar widths are scaled to the viewer's width, so a width change rebuilds them;
            // changes to height alone are ignored.
            funnelViewer.SizeChanged += (s, e) => { if (e.WidthChanged) BuildFunnel(); };
        }

        public void SetDisplayMode(int mode)
        {
            displayMode = mode;
            dgdProfileData.Visibility = displayMode == 1 ? Visibility.Collapsed : Visibility.Visible;
            funnelViewer.Visibility = displayMode == 1 ? Visibility.Visible : Visibility.Collapsed;
            // Switching back to grid mode also empties the panel, because BuildFunnel clears it
            // before it checks the mode.
            BuildFunnel();
        }

        /// <summary>
        /// The tool bar beside the title is not used by the funnel view.
        /// </summary>
        public void HideLeftTools()
        {
            toolBarControl.Visibility = Visibility.Collapsed;
        }

        public void SetModel(DataTableModel model, BsonDocument report)
        {
            funnelModel = model;
            SetModel(model);
            // The report argument is not used here; the base SetModel rebuilds the grid columns
            // before the bars are drawn.
            BuildFunnel();
        }

        private void BuildFunnel()
        {
            // Cleared before the early returns, so leaving funnel mode or having no model leaves
            // no stale bars.
            funnelPanel.Children.Clear();
            if (displayMode != 1 || funnelModel == null)
                return;
            DataTable table = funnelModel.GetDataTableExcel();
            // At least one label column and one value column are needed.
            if (table == null || table.Columns.Count < 2)
                return;

            double[] values = new double[table.Rows.Count];
            double max = 0;
            for (int r = 0; r < table.Rows.Count; r++)
            {
                values[r] = 0;
                // Scans from the last column leftward and stops before column 0, which holds the
                // label; the first cell that parses becomes the value. A row ("Visits", "12",
                // "n/a") takes 12, and a row where nothing parses keeps 0.
                for (int c = table.Columns.Count - 1; c > 0; c--)
                {
                    double d;
                    if (double.TryParse(table.Rows[r][c]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    {
                        values[r] = d;
                        break;
                    }
                }
                // max starts at 0, so negative values never raise it; when no value is above 0,
                // every bar gets the 2-pixel minimum.
                max = Math.Max(max, values[r]);
            }

            // Before layout has run, or when the viewer is 20 pixels wide or less, a width of 400
            // is used instead.
            double width = funnelViewer.ActualWidth > 20 ? funnelViewer.ActualWidth - 20 : 400;
            for (int r = 0; r < table.Rows.Count; r++)
            {
                Grid bar = new Grid();
                bar.Margin = new Thickness(0, 1, 0, 1);
                bar.Height = 28;
                bar.HorizontalAlignment = HorizontalAlignment.Center;
                // Scaled to the largest value: with width 400, values 50 and 200 give bars of 100
                // and 400. The 2-pixel floor keeps zero and negative rows visible.
                bar.Width = max > 0 ? Math.Max(2, width * values[r] / max) : 2;
                bar.Background = Brushes.SteelBlue;

                TextBlock text = new TextBlock();
                text.Text = table.Rows[r][0]?.ToString() + "  " + values[r].ToString("N0");
                text.Foreground = Brushes.Black;
                text.HorizontalAlignment = HorizontalAlignment.Center;
                text.VerticalAlignment = VerticalAlignment.Center;

                // Bar and text share the row grid's single cell, so the centred label is drawn
                // over its bar.
                Grid row = new Grid();
                row.Children.Add(bar);
                row.Children.Add(text);
                funnelPanel.Children.Add(row);
            }
        }
    }
}
