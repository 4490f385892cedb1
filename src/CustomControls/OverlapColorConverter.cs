/*
 * Tints Telerik grid cells through a WPF multi-binding: a cell gets the configured brush when its
 * display position is below thematicColumns and its row's field at that same index reads "1".
 * Enabled, SetColor and SetThematicColumns change the state Convert reads.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;

namespace MelvaVex.CustomControls
{
    public class OverlapColorConverter : IMultiValueConverter
    {
        SolidColorBrush thematicColor = new SolidColorBrush(Colors.LightGray);
        bool enabled = true;
        /// <summary>
        /// Starts at 0, so no cell is tinted until SetThematicColumns is called.
        /// </summary>
        int thematicColumns;

        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (enabled)
            {
                try
                {
                    if (values[0] is GridViewCell)
                    {
                        GridViewCell valueGridViewCell = values[0] as GridViewCell;
                        if (valueGridViewCell != null && valueGridViewCell.Column != null)
                        {
                            // The display index is also used as the ItemArray index, so
                            // DisplayIndex 2 checks ItemArray[2].
                            int thematicValueIndex = valueGridViewCell.Column.DisplayIndex;
                            if (valueGridViewCell.DataContext is DataRowView && thematicValueIndex < thematicColumns)
                                if ((valueGridViewCell.DataContext as DataRowView).Row.ItemArray[thematicValueIndex].ToString() == "1")
                                {
                                    return thematicColor;
                                }
                        }
                    }
                }
                catch
                {
                }
            }
            // Returned when disabled, for non-matching cells or after a caught exception, so the
            // binding uses its fallback.
            return DependencyProperty.UnsetValue;
        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        internal void Enabled(bool thematics)
        {
            enabled = thematics;            
        }

        internal void SetColor(SolidColorBrush solidColorBrush)
        {
            thematicColor = solidColorBrush;
            // Opacity is set on the caller's brush itself.
            thematicColor.Opacity = 0.6;
        }

        internal void SetThematicColumns(int value)
        {
            thematicColumns = value;
        }
    }

}
