/*
 * Opens help for the Window passed as the command parameter. The topic is named after the window's
 * type or, for an AnyWindow, after the type of the first child of its gmain panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex.StyleableWindow
{
    public class WindowHelpCommand : ICommand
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
                if (window is AnyWindow anyWindow)
                {
                    // If gmain is not a Panel or has no children, the exception is swallowed and
                    // no help opens.
                    try
                    {
                        var gmainObject = (window as AnyWindow).gmain;
                        string windowName = ((Panel)gmainObject).Children[0].GetType().Name;
                        UISystem.OpenHelp(windowName);
                    }
                    catch { }
                }
                else
                {
                    UISystem.OpenHelp(window.GetType().Name);
                }
            }
        }
    }
}
