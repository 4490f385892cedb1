/*
 * P/Invoke declarations for user32 window-menu functions. Together they can get a window's system
 * menu, enable or disable its items, and show it as a popup at screen coordinates. A chosen
 * command can then be posted to the window as a message.
 */
using System;
using System.Runtime.InteropServices;

namespace MelvaVex.StyleableWindow
{
    internal static class NativeMethods
    {
        /// <summary>
        /// With bRevert false this returns the window's system-menu handle, which the other menu
        /// calls take.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// Depending on fuFlags, the return value is either a success flag or the identifier of the
        /// chosen menu command.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern int TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

        /// <summary>
        /// PostMessage queues the message for the window and returns without waiting for it to be
        /// handled.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

    }

}
