using System.IO;

namespace GallaRio.BCommon.Basic
{
    /// <summary>
    /// Character sets of the 6502 screen. A set is 2048 bytes: 256 characters of 8 rows, the
    /// leftmost pixel in bit 7. The first PREDEFINED slots belong to the program (GameCanvas
    /// fills slot 0 from the terminal's font); a 6502 program loads its own sets into the slots
    /// above them with JSR $FFFC.
    /// </summary>
    internal static class CharRom
    {
        const int PREDEFINED = 1;
        public const int SET_SIZE = 2048;

        static byte[][] sets = new byte[256][];

        internal static int PredefineSets()
        {
            return PREDEFINED;
        }

        /// <summary>
        /// Loads the file into the slot. False when the slot is one of the predefined ones or
        /// past the last, or the file is not one set long.
        /// </summary>
        internal static bool AddCharacterSet(int slot, string fn)
        {
            if (slot < PREDEFINED || slot >= sets.Length)
                return false;

            var data = File.ReadAllBytes(fn);
            if (data.Length != SET_SIZE)
                return false;

            sets[slot] = data;
            return true;
        }

        /// <summary>
        /// The set in the slot, or null when nothing is loaded there.
        /// </summary>
        internal static byte[] GetSet(int slot)
        {
            return sets[slot & 255];
        }

        internal static void SetPredefined(int slot, byte[] data)
        {
            sets[slot] = data;
        }
    }
}
