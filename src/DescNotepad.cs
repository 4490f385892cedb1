using System;

namespace MelvaVex
{
    /// <summary>
    /// The hex form in which help descriptions and templates keep their rich text: two hex
    /// digits a byte.
    /// </summary>
    public static class DescNotepad
    {
        public static byte[] HexStringToBytes(string hex)
        {
            return Convert.FromHexString(hex ?? "");
        }

        public static string BytesToHexString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }
    }
}
