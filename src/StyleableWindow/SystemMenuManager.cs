/*
 * Shows a window's system menu at a given screen point and carries out the chosen item by posting
 * it back to the window as WM_SYSCOMMAND. WindowCloseCommand closes a Window passed as its command
 * parameter.
 */
using MelvaVex;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace MelvaVex.StyleableWindow
{
    public static class SystemMenuManager
    {
        public static void ShowMenu(Window targetWindow, Point menuLocation)
        {
            if (targetWindow == null)
            {
                throw new ArgumentNullException("TargetWindow is null.");
            }

            int menuX;
            int menuY;
            // Convert.ToInt32 rounds to the nearest integer, and a coordinate outside the int
            // range throws OverflowException, so the menu opens at 0,0 instead.
            try
            {
                menuX = Convert.ToInt32(menuLocation.X);
                menuY = Convert.ToInt32(menuLocation.Y);
            }
            catch (OverflowException)
            {
                menuX = 0;
                menuY = 0;
            }
            uint clickCommand = 0x0112; // WM_SYSCOMMAND
            uint returnCommand = 0u;
            uint tpmreturncmd = 0x0100; // TPM_RETURNCMD
            IntPtr targetWindowHandle = new WindowInteropHelper(targetWindow).Handle;

            IntPtr systemMenuHandle = NativeMethods.GetSystemMenu(targetWindowHandle, false);
            // TPM_RETURNCMD makes the call return the selected item's ID instead of notifying the
            // window, and 0 means nothing was chosen.
            int menuCommand = NativeMethods.TrackPopupMenuEx(systemMenuHandle, returnCommand | tpmreturncmd, menuX, menuY, targetWindowHandle, IntPtr.Zero);

            if (menuCommand == 0)
            {
                return;
            }
            // Posting the ID as WM_SYSCOMMAND lets the window handle it as if the item had been
            // picked from its normal system menu.
            NativeMethods.PostMessage(targetWindowHandle, clickCommand, new IntPtr(menuCommand), IntPtr.Zero);
        }
    }


    public class WindowCloseCommand : ICommand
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
                window.Close();
            }
        }
    }
}
