/*
 * Minimizes the Window passed as the command parameter, ignores any other parameter, and always
 * reports that it can execute.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace MelvaVex.StyleableWindow
{
    public class WindowMinimizeCommand : ICommand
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
                window.WindowState = WindowState.Minimized;
            }
        }
    }
}
