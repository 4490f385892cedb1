/*
 * Assembles 6502 source into a 64 KB ram array with Assembler and checks either the emitted bytes
 * or the result of running them on Simulate. Run requires an empty error list and steps until the
 * message is "final return", failing if 10000 steps pass first; Bytes copies a slice of ram so
 * tests can compare exact machine code.
 */
using GallaRio.BCommon.Basic;
using Xunit;

namespace MelvaVex.Tests.Terminal
{
    public class AssemblerTests
    {
        static Simulate Run(string source, int[] ram)
        {
            var asm = new Assembler();
            var assembled = asm.Assemble(source, ram);
            Assert.Empty(asm.Errors);

            var sim = new Simulate(ram);
            sim.SetAssembled(asm, assembled);
            sim.ResetPC();
            string msg = "";
            // step returns "" while the program is running; the cap stops a program that never
            // returns.
            for (int i = 0; i < 10000 && msg == ""; i++)
                msg = sim.step();
            Assert.Equal("final return", msg);
            return sim;
        }

        static int[] Bytes(int[] ram, int from, int count)
        {
            var b = new int[count];
            System.Array.Copy(ram, from, b, 0, count);
            return b;
        }

        [Fact]
        public void AssembledLoopRunsOnSimulate()
        {
            var ram = new int[65536];
            var sim = Run(
                "; add 3 five times\r\n" +
                "        *= $0600\r\n" +
                "        LDX #$05\r\n" +
                "        LDA #0\r\n" +
                "        CLC\r\n" +
                "loop:   ADC #3\r\n" +
                "        DEX\r\n" +
                "        BNE loop\r\n" +
                "        STA $10\r\n" +
                "        STA $0300\r\n" +
                "        RTS\r\n", ram);

            // X counts down from 5 and BNE falls through at zero, so ADC #3 runs five times: 5 × 3
            // = 15.
            Assert.Equal(15, ram[0x10]);
            Assert.Equal(15, ram[0x0300]);
            Assert.Equal(15, sim.RegA);
            Assert.Equal(0, sim.RegX);
            // The running sum never passes 255, so no ADC sets carry.
            Assert.False(sim.FC);
        }

        [Fact]
        public void BadLineIsReportedWithItsNumber()
        {
            var asm = new Assembler();
            asm.Assemble("  LDA #1\n  LDQ $10\n  STA $10\n", new int[65536]);

            Assert.Equal(new[] { "line 2: unknown instruction LDQ" }, asm.Errors);
        }

        [Fact]
        public void AddressBelow100TakesZeroPageForm()
        {
            var ram = new int[65536];
            var asm = new Assembler();
            asm.Assemble("*=$0200\n LDA $10\n LDA $1234\n LDA $10,X\n LDA $1234,X\n LDX $10,Y\n", ram);

            Assert.Empty(asm.Errors);
            // $10 fits in one byte, so LDA $10 takes the two-byte zero page form A5 10, while
            // $1234 takes AD 34 12, low byte first; LDX $10,Y becomes B6 10.
            Assert.Equal(new[] { 0xA5, 0x10, 0xAD, 0x34, 0x12, 0xB5, 0x10, 0xBD, 0x34, 0x12, 0xB6, 0x10 }, Bytes(ram, 0x0200, 12));
        }

        [Fact]
        public void LabelDefinedLaterKeepsAbsoluteForm()
        {
            var ram = new int[65536];
            var sim = Run("*=$0080\n LDA data\n RTS\ndata: .byte 7\n", ram);

            // data is still unknown when LDA is met, so three bytes (AD) are reserved; data then
            // falls at $0080 + 4 = $0084, inside page zero, yet the absolute form stays.
            Assert.Equal(new[] { 0xAD, 0x84, 0x00, 0x60, 0x07 }, Bytes(ram, 0x0080, 5));
            Assert.Equal(7, sim.RegA);
        }

        [Fact]
        public void ForwardBranchSkipsOver()
        {
            var ram = new int[65536];
            Run("*=$0200\n LDA #0\n BEQ skip\n LDA #1\nskip: STA $20\n RTS\n", ram);

            // BEQ sits at $0202 and the next instruction is at $0204; skip is at $0206, so the
            // offset is 2 and jumps past LDA #1, leaving A at 0.
            Assert.Equal(new[] { 0xF0, 0x02 }, Bytes(ram, 0x0202, 2));
            Assert.Equal(0, ram[0x20]);
        }

        [Fact]
        public void BranchTooFarIsAnError()
        {
            var asm = new Assembler();
            asm.Assemble("*=$0300\n BNE $0400\n", new int[65536]);

            // The next instruction after the branch is at $0302, and $0400 − $0302 = 254, which is
            // beyond the +127 a relative branch can reach.
            Assert.Equal(new[] { "line 2: branch out of range (254)" }, asm.Errors);
        }
    }
}
