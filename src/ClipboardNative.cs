using System.Windows;

namespace BCommon
{
    /// <summary>
    /// Puts text on the system clipboard so that it stays there after the program closes.
    /// </summary>
    public static class ClipboardNative
    {
        public static void CopyTextToClipboard(string text)
        {
            Clipboard.SetDataObject(text ?? "", true);
        }
    }
}
