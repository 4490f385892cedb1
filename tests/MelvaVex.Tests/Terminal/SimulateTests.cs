/*
 * Machine code is copied into ram at $0200 and stepped until step returns a message, which is
 * "final return" once the outer RTS runs; RunToEnd gives up after 1000 steps. Tests then read the
 * registers, the flags FC, FZ, FN, FO and FD, and RegS, which reads 255 whenever pushes and pulls
 * balance. The last tests call $FFFF, $FFFE and $FFFC, which Simulate answers with host code,
 * reporting through the BasicTerminal in this test project.
 */
using System.IO;
using GallaRio.BCommon;
using GallaRio.BCommon.Basic;
using Xunit;

namespace MelvaVex.Tests.Terminal
{
    /// <summary>
    /// Machine code is put straight into ram at $0200 and stepped on Simulate, so each test takes
    /// the simulator's own path for its opcodes.
    /// </summary>
    public class SimulateTests
    {
        static Simulate Load(int[] ram, params int[] code)
        {
            System.Array.Copy(code, 0, ram, 0x0200, code.Length);
            var sim = new Simulate(ram);
            sim.SetPC(0x0200);
            return sim;
        }

        static string RunToEnd(Simulate sim)
        {
            string msg = "";
            for (int i = 0; i < 1000 && msg == ""; i++)
                msg = sim.step();
            return msg;
        }

        [Fact]
        public void SubroutineReturnsToTheInstructionAfterItsCall()
        {
            var ram = new int[65536];
            // JSR $0207; STA $10; RTS; $0207: LDA #7; RTS
            var sim = Load(ram, 0x20, 0x07, 0x02, 0x85, 0x10, 0x60, 0xEA, 0xA9, 0x07, 0x60);

            Assert.Equal("final return", RunToEnd(sim));
            Assert.Equal(7, ram[0x10]);
            // JSR pushes two bytes and RTS pulls them, so the stack pointer is back at 255.
            Assert.Equal(255, sim.RegS);
        }

        [Fact]
        public void AddWithCarrySetsCarryAndOverflow()
        {
            // CLC; LDA #$50; ADC #$50 : signed overflow into bit 7
            var sim = Load(new int[65536], 0x18, 0xA9, 0x50, 0x69, 0x50, 0x60);
            RunToEnd(sim);
            // $50 + $50 = $A0: two positive values give a negative one, so V and N are set, and
            // since the sum is under 256 carry stays clear.
            Assert.Equal(0xA0, sim.RegA);
            Assert.True(sim.FO);
            Assert.False(sim.FC);
            Assert.True(sim.FN);

            // CLC; LDA #$FF; ADC #$01 : carry out, zero result, no overflow
            sim = Load(new int[65536], 0x18, 0xA9, 0xFF, 0x69, 0x01, 0x60);
            RunToEnd(sim);
            // $FF + $01 = $100; the low byte is 0 and bit 8 becomes the carry, and with operands
            // of different sign V stays clear.
            Assert.Equal(0, sim.RegA);
            Assert.True(sim.FC);
            Assert.True(sim.FZ);
            Assert.False(sim.FO);
        }

        [Fact]
        public void SubtractBorrowsThroughCarry()
        {
            // SEC; LDA #3; SBC #5 : borrow clears C
            var sim = Load(new int[65536], 0x38, 0xA9, 0x03, 0xE9, 0x05, 0x60);
            RunToEnd(sim);
            // 3 − 5 = −2, which is $FE, and the borrow clears C.
            Assert.Equal(0xFE, sim.RegA);
            Assert.False(sim.FC);
            Assert.True(sim.FN);
            Assert.False(sim.FO);

            // SEC; LDA #$80; SBC #1 : -128 - 1 overflows to +127
            sim = Load(new int[65536], 0x38, 0xA9, 0x80, 0xE9, 0x01, 0x60);
            RunToEnd(sim);
            // $80 − 1 = $7F: a negative minus a positive gives a positive, so V is set.
            Assert.Equal(0x7F, sim.RegA);
            Assert.True(sim.FO);

            // CLC; LDA #5; SBC #3 : a clear carry takes one more off
            sim = Load(new int[65536], 0x18, 0xA9, 0x05, 0xE9, 0x03, 0x60);
            RunToEnd(sim);
            // With carry clear, SBC takes off one more: 5 − 3 − 1 = 1, and no borrow occurs, so C
            // is set.
            Assert.Equal(1, sim.RegA);
            Assert.True(sim.FC);
        }

        [Fact]
        public void CompareSetsFlagsWithoutChangingTheRegister()
        {
            // LDA #$10; CMP #$20
            var sim = Load(new int[65536], 0xA9, 0x10, 0xC9, 0x20, 0x60);
            RunToEnd(sim);
            // $10 − $20 gives $F0, which sets N from bit 7; C is clear because A is below the
            // operand, and A itself is not changed.
            Assert.Equal(0x10, sim.RegA);
            Assert.False(sim.FC);
            Assert.True(sim.FN);
            Assert.False(sim.FZ);

            // LDX #$20; CPX #$20
            sim = Load(new int[65536], 0xA2, 0x20, 0xE0, 0x20, 0x60);
            RunToEnd(sim);
            Assert.True(sim.FC);
            Assert.True(sim.FZ);
        }

        [Fact]
        public void RotatesCarryThroughAccumulatorAndMemory()
        {
            var ram = new int[65536];
            ram[0x10] = 0x01;
            // LDA #$81; SEC; ROL A; CLC; ROR $10
            var sim = Load(ram, 0xA9, 0x81, 0x38, 0x2A, 0x18, 0x66, 0x10, 0x60);
            RunToEnd(sim);

            // ROL A: ($81 << 1) & $FF = $02, plus the old carry gives $03, and bit 7 goes into C.
            // ROR $10 then shifts $01 down to 0 with the clear carry as bit 7, and bit 0 sets C
            // and Z.
            Assert.Equal(0x03, sim.RegA);
            Assert.Equal(0x00, ram[0x10]);
            Assert.True(sim.FC);
            Assert.True(sim.FZ);
        }

        [Fact]
        public void PulledFlagsAreThoseThatWerePushed()
        {
            // CLC; LDA #$50; ADC #$50 (V and N set); SEC; PHP; CLC; CLV; LDA #1; PLP
            var sim = Load(new int[65536], 0x18, 0xA9, 0x50, 0x69, 0x50, 0x38, 0x08, 0x18, 0xB8, 0xA9, 0x01, 0x28, 0x60);
            RunToEnd(sim);

            // PHP saved C, V and N set with Z clear (the ADC result $A0 is not zero); CLC, CLV and
            // LDA #1 clear C, V and N, and PLP restores them.
            Assert.True(sim.FC);
            Assert.True(sim.FO);
            Assert.True(sim.FN);
            Assert.False(sim.FZ);
            Assert.Equal(255, sim.RegS);
        }

        [Fact]
        public void IndexedAddressesWrapInsidePageZero()
        {
            var ram = new int[65536];
            ram[0x10] = 0x55;          // $F0 + X($20) wraps to $10
            ram[0xFF] = 0x00;          // pointer at $FF/$00 -> $0300
            ram[0x00] = 0x03;
            ram[0x0300] = 0x66;
            ram[0x40] = 0x00;          // pointer at $40/$41 -> $0400, plus Y
            ram[0x41] = 0x04;
            ram[0x0405] = 0x77;
            // LDX #$20; LDA $F0,X; STA $20; LDX #$DF; LDA ($20,X); STA $21; LDY #5; LDA ($40),Y
            var sim = Load(ram, 0xA2, 0x20, 0xB5, 0xF0, 0x85, 0x20, 0xA2, 0xDF, 0xA1, 0x20, 0x85, 0x21, 0xA0, 0x05, 0xB1, 0x40, 0x60);
            RunToEnd(sim);

            Assert.Equal(0x55, ram[0x20]);
            Assert.Equal(0x66, ram[0x21]);
            Assert.Equal(0x77, sim.RegA);
        }

        [Fact]
        public void IllegalOpcodeStopsWithoutMoving()
        {
            // $EA is a NOP and $03 is not a defined opcode.
            var sim = Load(new int[65536], 0xEA, 0x03, 0x60);

            Assert.Equal("", sim.step());
            Assert.Equal("Illegal Operation 3", sim.step());
            // The same message comes back a second time, showing the PC stays on the illegal byte.
            Assert.Equal("Illegal Operation 3", sim.step());
        }

        [Fact]
        public void DecimalModeAsksForABreak()
        {
            var sim = Load(new int[65536], 0xF8, 0x60);

            // SED sets FD and the step itself returns "", but Simulate asks for a break through
            // forceBreak and forceBreakInfo instead.
            Assert.Equal("", sim.step());
            Assert.True(sim.FD);
            Assert.True(sim.forceBreak);
            Assert.Equal("Non Implemented Decimal Mode", sim.forceBreakInfo);
        }

        [Fact]
        public void ReservedCallsRunHostCodeInsteadOfASubroutine()
        {
            // Lines is static, so it is cleared before each run.
            BasicTerminal.Lines.Clear();
            // LDA #7; LDX #8; LDY #9; JSR $FFFF; LDA #$FF; JSR $FFFE
            var sim = Load(new int[65536], 0xA9, 0x07, 0xA2, 0x08, 0xA0, 0x09, 0x20, 0xFF, 0xFF, 0xA9, 0xFF, 0x20, 0xFE, 0xFF, 0x60);

            Assert.Equal("*USER BREAK*", RunToEnd(sim));
            // JSR $FFFF writes two lines, the registers and then the flags as they stood after LDY
            // #9; JSR $FFFE ends the run with "*USER BREAK*".
            Assert.Equal(new[] { "A=7\nX=8\nY=9", "Z=False\nC=False\nN=False" }, BasicTerminal.Lines);
            // Neither reserved call leaves a return address on the stack.
            Assert.Equal(255, sim.RegS);
        }

        [Fact]
        public void CharacterSetCallReportsWhyAFileIsRefused()
        {
            string dir = Path.Combine(Path.GetTempPath(), "melvavex-sim-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string shortFile = Path.Combine(dir, "short.bin");
                File.WriteAllBytes(shortFile, new byte[10]);

                // The file name's character codes go into ram from $0400, followed by zeros from
                // the cleared ram; X = $00 and Y = $04 give that address, and the call reports its
                // outcome in A.
                int LoadSet(string fn)
                {
                    var ram = new int[65536];
                    for (int i = 0; i < fn.Length; i++)
                        ram[0x0400 + i] = fn[i];
                    // LDA #$20; LDX #$00; LDY #$04; JSR $FFFC; RTS
                    var sim = SimulateTests.Load(ram, 0xA9, 0x20, 0xA2, 0x00, 0xA0, 0x04, 0x20, 0xFC, 0xFF, 0x60);
                    RunToEnd(sim);
                    return sim.RegA;
                }

                // A missing file gives 1, and a 10-byte file gives 2.
                Assert.Equal(1, LoadSet(Path.Combine(dir, "missing.bin")));
                Assert.Equal(2, LoadSet(shortFile));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
