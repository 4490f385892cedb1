using System.Windows;
using System.Windows.Media;

namespace MelvaVex
{
    public partial class DashBoardExControl
    {
        /// <summary>
        /// Colours a dashboard hands to its embedded controls, and the border widths of its tiles.
        /// </summary>
        public class FormStyling
        {
            public static readonly Thickness T0 = new Thickness(0);
            public static readonly Thickness T2 = new Thickness(2);

            public SolidColorBrush background = new SolidColorBrush(Colors.White);
            public SolidColorBrush foreground = new SolidColorBrush(Colors.Black);
        }
    }
}
