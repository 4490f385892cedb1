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
                // Maximizes the window, or restores it to Normal when it is already
                // maximized.
                window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
        }
    }
}
