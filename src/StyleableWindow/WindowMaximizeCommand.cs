using System;
using System.Windows;
using System.Windows.Input;

namespace MelvaVex.StyleableWindow
{
    public class WindowMaximizeCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
        public void Execute(object parameter)
        {
            if (parameter is Window window)
            {
                // Always sets Normal, so executing it restores the window from any state,
                // including maximized.
                window.WindowState = WindowState.Normal;
            }
        }
    }
}
