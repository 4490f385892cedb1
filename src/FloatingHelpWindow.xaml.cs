using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// The help text of one topic in a window of its own; the main window keeps one and moves it
    /// to each topic asked for.
    /// </summary>
    public partial class FloatingHelpWindow : Window
    {
        public FloatingHelpWindow()
        {
            InitializeComponent();
            UISystem.Style(this);
        }

        public void Goto(string loc)
        {
            helpControl.SetContextHelp(loc);
            Activate();
        }
    }
}
