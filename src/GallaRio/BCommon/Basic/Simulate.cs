/*
 * Emulates a 6502-style processor over a caller-supplied int array. step fetches the opcode at PC
 * and decodes it in one switch. An addressing helper resolves the operand address and sets
 * codeLength, an instruction helper updates registers and flags, and then PC advances by
 * codeLength. Jumps, branches, calls and returns set PC to their target minus the length that this
 * final advance adds back. A JSR to one of a few high addresses is handled by SpecialFunctions as
 * a host service instead of a call, and the stack lives in its own 256-byte array indexed by RegS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace GallaRio.BCommon.Basic
{
    public class Simulate
    {
        /// <summary>
        /// Formats as at least two upper-case hex digits, so 10 gives "0A"; values above 255 simply
        /// produce more digits.
        /// </summary>
        static public string Hx(int n)
        {
            return n.ToString("X2");
        }

        /// <summary>
        /// Same as Hx with a four-digit minimum, so 4096 gives "1000".
        /// </summary>
        static public string Hx4(int n)
        {
            return n.ToString("X4");
        }

        /// <summary>
        /// ram holds ints, so the mask keeps every result in 0..255 even if a wider value was
        /// stored; every instruction helper reads memory through here.
        /// </summary>
        public int read(int addr)
        {
            return ram[addr] & 0xFF;
        }

        /*
         * OP        N Z C I D V
         * ======= ========---==
        ADC #oper AZC---
        ADC oper AZC---
        ADC oper85 AZC---
        ADC (oper) AZC---
        ADC (oper),Y AZC---
        ADC oper,X AZC---
        AND #oper A Z----
        AND oper A Z----
        AND oper85 A Z----
        AND (oper) A Z----
        AND (oper),Y A Z----
        AND oper,X A Z----
        ASL A AZC---
        ASL oper AZC---
        ASL oper,X AZC---
        ASL oper85 AZC---
         * 
         *  Bitwise And with Accumulator
         * 
        BIT oper Z V-
        BIT oper85 Z V-
         * 
         *  Conditional branches
         * 
        BCC rel
        BCS rel
        BEQ rel
        BMI rel
        BNE rel
        BPL rel
        BVC rel
        BVS rel
         * 
         * 
         * Compare the accumulator
         * 
        CMP #oper NZC---
        CMP oper NZC---
        CMP oper85 NZC---
        CMP (oper) NZC---
        CMP (oper),Y NZC---
        CMP oper,X NZC---
        CMP oper85,X NZC---
         * 
         * Compare the X register
         * 
        CPX #oper NZC---
        CPX oper NZC---
        CPX oper85 NZC---
         * 
         * Compare the Y register
         * 
        CPY #oper NZC---
        CPY oper NZC---
        CPY oper85 NZC---
         * 
         *  Decrement Memory
         * 
        DEC oper NZ----
        DEC oper,X NZ----
        DEC oper85 NZ----
        DEC oper85,X NZ----
         * 
         *      DEX NZ----
         *      DEY NZ----
         * 
         * 
         *      EOR #oper A Z----
         *      EOR oper A Z----
         *      EOR oper85 A Z----
         *      EOR (oper) A Z----
         *      EOR (oper),Y A Z----
         *      EOR oper,X A Z----
         * 
         *      INC oper NZ----
         *      INC oper85 NZ----
         *      INC oper,X NZ----
         *      INC oper85,X NZ----
         * 
         *      INX NZ----
         *      INY NZ----
         * 
         *       JMP target ----------
         *       JMP (oper) ----------
         * 
         *       JSR target ----------
         * 
         * 
         *      Load the Accumulator
         * 
         * 
         *      LDA #oper N Z-----
         *      LDA oper N Z-----
         *      LDA oper85 N Z-----
         *      LDA (oper) N Z-----
         *      LDA (oper),Y N Z-----
         *      LDA oper,X N Z-----
         *      LDA oper85,X N Z-----
         * 
         *  Load X Register
         * 
         *      LDX #oper N Z-----
         *      LDX oper N Z-----
         *      LDX oper85 N Z-----
         *      LDX oper,Y N Z-----
         *      LDX oper85,Y N Z-----
         * 
         *  Load Y Register
         * 
         *      LDY #oper N Z-----
         *      LDY oper N Z-----
         *      LDY oper85 N Z-----
         *      LDY oper,X N Z-----
         *      LDY oper85,X N Z-----
         * 
         *  Logical Shift Right
         * 
         *      LSR A 0 NZC-----
         *      LSR oper 0 NZC-----
         *      LSR oper85 0 NZC-----
         *      LSR oper,X 0 NZC-----
         *      LSR oper85,X 0 NZC-----
         *      
         *      NOP
         *      
         *      ORA #oper N Z-----
         *      ORA oper N Z-----
         *      ORA oper85 N Z-----
         *      ORA (oper) N Z-----
         *      ORA (oper),Y N Z-----
         *      ORA oper,X N Z-----
         *      ORA oper85,X N Z-----
         *      
         *      PHA 
         *      PHP
         *      PLA
         *      PLP
         *      
         *      ROL A NZC-----
         *      ROL oper NZC-----
         *      ROL oper85 NZC-----
         *      ROL oper,X NZC-----
         *      ROL oper85,X NZC-----
         *      
         *      ROR A NZC-----
         *      ROR oper NZC-----
         *      ROR oper85 NZC-----
         *      ROR oper,X NZC-----
         *      ROR oper85,X NZC-----
         *      
         *      RTI from interrupt
         *      RTS from subroutine
         *      
         *      SBC #oper NVZC---
         *      SBC oper NVZC---
         *      SBC oper85 NVZC---
         *      SBC (oper) NVZC---
         *      SBC (oper),Y NVZC---
         *      SBC oper,X NVZC---
         *      SBC oper85,X NVZC---
         *      
         *      SEC Set carry flag
         *      SED
         *      SEI
         *      
         *      STA oper
         *      STA oper:DIN...
         *      STX oper
         *      STY oper
         *      
         *      TAX
         *      TAY
         *      TSX
         *      TXA
         *      TXS
         *      TYA
         * 
         * 
         * 
         ************************************************/

        // https://www.masswerk.at/6502/6502_instruction_set.html
        private void SBC(int addr)
        {
            // Reads the byte at the resolved address and hands it to the immediate form, so all
            // SBC addressing modes share one flag computation.
            SBCimmediate(read(addr));
        }

        /// <summary>
        /// Subtracts M and the borrow from A; carry ends set when no borrow was needed. A=5, M=3, C
        /// set gives 2 with C set; A=3, M=5, C set gives -2, stored as 0xFE with C clear and N set.
        /// </summary>
        private void SBCimmediate(int M)
        {
            // The borrow is the inverse of the carry: 1 when FC is clear.
            var oldC = FC ? 0 : 1;
            var before = RegA;
            var after = RegA - M - oldC;

            RegA = after & 0xff;
            FZ = RegA == 0;
            FN = (RegA & 0x80) != 0;
            // Overflow: the operands' signs differ and the result's sign differs from A's.
            FO = ((before ^ M) & (before ^ RegA) & 0x80) != 0;
            FC = after >= 0;
        }

        /// <summary>
        /// Expects v already masked to 0..255, where v &gt; 127 is exactly bit 7; callers mask
        /// before passing.
        /// </summary>
        private void SetZN(int v)
        {
            FZ = v == 0;
            FN = v > 127;
        }

        /// <summary>
        /// Shares the immediate form's flag logic across all ADC addressing modes.
        /// </summary>
        private void ADC(int addr)
        {
            ADCimmediate(read(addr));
            return;
        }

        /// <summary>
        /// The full sum's bit 8 is the carry out, and the sum of the low seven bits shows the carry
        /// into bit 7. Overflow is set when those two carries differ. A=0x50, M=0x50, C clear gives
        /// 0xA0 with no carry out, but the low-seven sum has bit 7 set, so overflow is set.
        /// </summary>
        private void ADCimmediate(int M) {
            int carryin = FC ? 1 : 0;
            int unsigned = (M & 0xFF) + (RegA & 0xFF) + carryin;
            int signed = (M & 127) + (RegA & 127) + carryin;
            FC = (unsigned & 256) != 0;
            FO = (FC ^ ((signed & 128) != 0));
            unsigned = unsigned & 255;
            SetZN(unsigned);
            RegA = unsigned;
        }

        /// <summary>
        /// Bit 7 is copied into carry before the shift drops it, so A=0x81 gives A=0x02 with C set.
        /// </summary>
        private void ASLA()
        {
            FC = (RegA & 128) != 0;
            RegA = (RegA << 1) & 255;
            SetZN(RegA);
            return;
        }

        /// <summary>
        /// Reads, shifts and writes back; Z and N come from re-reading the stored byte.
        /// </summary>
        private void ASL(int addr)
        {
            var v = read(addr);
            FC = (v & 128) != 0;
            v = (v << 1) & 255;
            write(addr, v);
            SetZN(read(addr));

            return;
        }

        /// <summary>
        /// Wraps 255 to 0, which sets Z.
        /// </summary>
        private void INC(int addr)
        {
            var v = (read(addr) + 1) & 255;
            write(addr, v);
            SetZN(read(addr));
        }

        /// <summary>
        /// Wraps 0 to 255, which sets N.
        /// </summary>
        private void DEC(int addr)
        {
            var v = (read(addr) - 1) & 255;
            write(addr, v);
            SetZN(read(addr));
        }

        /// <summary>
        /// Bit 0 goes to carry; the shifted value is at most 127, so N ends clear.
        /// </summary>
        private void LSR(int addr)
        {
            var v = read(addr);
            FC = (v & 1) != 0;
            v = v >> 1;
            write(addr, v);
            SetZN(read(addr));
            return;
        }

        private void LSRA()
        {
            FC = (RegA & 1) != 0;
            RegA = RegA >> 1;
            SetZN(RegA);
            return;
        }

        /// <summary>
        /// Z comes from A AND memory, while N and V are copied straight from bits 7 and 6 of the
        /// memory byte; A is not changed.
        /// </summary>
        private void BIT(int addr)
        {
            var v = read(addr);
            FZ = (v & RegA) == 0;
            FN = (v & 128) != 0;
            FO = (v & 64) != 0;
            return;
        }

        /// <summary>
        /// Shared compare for CMP, CPX and CPY: carry means reg &gt;= operand unsigned, and Z and N
        /// come from the 8-bit difference. Reg 0x10 with operand 0x20 gives 0xF0, so C is clear and
        /// N is set. No register is changed.
        /// </summary>
        private void CP(int reg, int operand)
        {
            var val = (reg - operand) & 255;
            FC = reg >= operand;
            FZ = val == 0;
            FN = (val & 128) != 0;
        }

        private void CMP(int addr)
        {
            CP(RegA, read(addr));
        }

        private void CMPimmediate(int v)
        {
            CP(RegA, v);
        }

        private void CPY(int addr)
        {
            CP(RegY, read(addr));
        }

        private void CPYimmediate(int v)
        {
            CP(RegY, v);
        }

        private void CPX(int addr)
        {
            CP(RegX, read(addr));
        }


        private void CPXimmediate(int v)
        {
            CP(RegX, v);
        }

        private void ORA(int addr)
        {
            var v = read(addr);
            RegA = RegA | v;
            SetZN(RegA);
        }

        private void ORAimmediate(int v)
        {
            RegA = RegA | v;
            SetZN(RegA);
        }

        private void EOR(int addr)
        {
            RegA = (RegA ^ read(addr)) & 255;
            SetZN(RegA);
        }

        private void EORimmediate(int m)
        {
            RegA = (RegA ^ m) & 255;
            SetZN(RegA);
        }

        private void AND(int addr)
        {
            RegA = RegA & read(addr);
            SetZN(RegA);
        }

        private void ANDimmediate(int m)
        {
            RegA = RegA & m;
            SetZN(RegA);
        }


        private void LDA(int addr)
        {
            RegA = read(addr);
            SetZN(RegA);
        }

        /// <summary>
        /// Stores change no flags, unlike the loads below.
        /// </summary>
        private void STA(int addr)
        {
            write(addr, RegA);
        }

        private void STX(int addr)
        {
            write(addr, this.RegX);
        }

        private void STY(int addr)
        {
            write(addr, this.RegY);
        }

        private void LDAimmediate(int m)
        {
            RegA = m;
            SetZN(RegA);
        }

        private void LDX(int addr)
        {
            RegX = read(addr);
            SetZN(RegX);
        }

        private void LDXimmediate(int m)
        {
            RegX = m;
            SetZN(RegX);
        }

        private void LDY(int addr)
        {
            RegY = read(addr);
            SetZN(RegY);
        }

        private void LDYimmediate(int m)
        {
            RegY = m;
            SetZN(RegY);
        }

        /// <summary>
        /// The old carry is shifted into bit 0 first, and the new carry is then read from bit 8 of
        /// the widened value. A=0x81 with C clear gives 0x102, so C is set and A becomes 0x02.
        /// </summary>
        private void ROLA()
        {
            RegA = (RegA << 1) | (FC ? 1 : 0);
            FC = RegA > 255;
            RegA = RegA & 255;
            SetZN(RegA);
        }

        /// <summary>
        /// The result is masked before carry is taken, so the new carry comes from bit 7 of the
        /// original byte.
        /// </summary>
        private void ROL(int addr)
        {
            var v = read(addr);
            var r = ((v << 1) | (FC ? 1 : 0)) & 255;

            FC = (v & 128) != 0;
            write(addr, r);
            SetZN(read(addr));
        }

        /// <summary>
        /// The old carry becomes bit 7 and bit 0 becomes the new carry, so A=0x01 with C set gives
        /// A=0x80 with C still set.
        /// </summary>
        private void RORA()
        {
            int temp = FC ? 0x80 : 0x00;
            FC = (RegA & 1) != 0;
            RegA = (RegA >> 1) | temp;
            SetZN(RegA);
            return;
        }

        /// <summary>
        /// Memory form of RORA: rotate, write back, then set flags from the stored byte.
        /// </summary>
        private void ROR(int addr)
        {
            var v = read(addr);
            var r = ((v >>> 1) | (FC ? 128 : 0)) & 255;

            FC = (v & 1) != 0;
            write(addr, r);
            SetZN(read(addr));
        }


        /// <summary>
        /// The operand is a signed byte offset. A taken branch adds it to PC and step then adds
        /// codeLength 2, so the offset counts from the next instruction. 0xFE (-2) lands back on
        /// the branch itself.
        /// </summary>
        void BRANCH(bool doit)
        {
            codeLength = 2;
            PC = PC + (doit ? ((sbyte)read(PC + 1)) : 0);
        }


        /// <summary>
        /// Each addressing helper sets codeLength to the instruction's byte count as a side effect;
        /// step uses that count to advance PC.
        /// </summary>
        int zeroPage()
        {
            codeLength = 2;
            var addr = read(PC + 1);
            return addr;
        }

        /// <summary>
        /// The sum wraps within page zero: base 0xF0 with X=0x20 gives 0x10.
        /// </summary>
        int zeroPageX()
        {
            codeLength = 2;
            var addr = read(PC + 1);
            addr += RegX;
            return addr & 255;
        }

        /// <summary>
        /// Same as zeroPageX but indexed by Y, for LDX and STX.
        /// </summary>
        int zeroPageY()
        {
            codeLength = 2;
            var addr = read(PC + 1);
            addr += RegY;
            return addr & 255;
        }

        /// <summary>
        /// The operand is little-endian: bytes 0x34 then 0x12 give 0x1234.
        /// </summary>
        int absolute()
        {
            codeLength = 3;
            var addr = read(PC + 1) + (read(PC + 2) << 8);
            return addr;
        }

        /// <summary>
        /// X is added to the 16-bit base without masking the sum.
        /// </summary>
        int absoluteX()
        {
            codeLength = 3;
            var addr = read(PC + 1) + (read(PC + 2) << 8);
            addr += RegX;
            return addr;
        }

        int absoluteY()
        {
            codeLength = 3;
            var addr = read(PC + 1) + (read(PC + 2) << 8);
            addr += RegY;
            return addr;
        }

        /// <summary>
        /// Implements (zp,X): X is added to the zero-page operand with wrap, and the 16-bit pointer
        /// is read from there. The high byte's address also wraps, so a pointer at 0xFF takes its
        /// high byte from 0x00.
        /// </summary>
        int IndexedIndirect()
        {
            codeLength = 2;
            var addr = read(PC + 1);
            addr += RegX;
            addr = addr & 255;
            var addr2 = read(addr) + (read(addr + 1 & 255) << 8);
            return addr2;
        }

        /// <summary>
        /// Implements (zp),Y: the pointer is read at the zero-page operand, and Y is then added to
        /// the pointer itself. The high byte comes from addr+1 without wrap, and the result is not
        /// masked.
        /// </summary>
        int IndirectIndexed()
        {
            codeLength = 2;
            var addr = read(PC + 1);
            var addr2 = read(addr) + (read(addr + 1) << 8);  // read ints from address
            addr2 += RegY;
            return addr2;
        }

        /// <summary>
        /// Executes one instruction. Returns "" on success, "Illegal Operation " plus the decimal
        /// opcode for an unknown one, or the message of any caught exception such as "final return"
        /// or "*USER BREAK*". In both error cases PC is not advanced.
        /// </summary>
        public string step()
        {
            // counter is static, so it counts steps across every Simulate instance.
            counter++;
            var opcode = read(PC);
            // a is the one-byte immediate operand, and c is the little-endian 16-bit operand for
            // jumps and calls. Both are read ahead even for one-byte opcodes.
            int a = read(PC + 1);

            int c = read(PC + 1) | (read(PC + 1 + 1) << 8);

            // Only a real JSR sets this to a nonzero target, so trackCall records calls and
            // nothing else.
            int circularCall = 0;

            // Implied and accumulator instructions keep this length; addressing helpers and
            // immediate cases overwrite it.
            codeLength = 1;

            try
            {

                switch (opcode)
                {
                    case 0xF0: BRANCH(FZ); break;
                    case 0xCD: CMP(absolute()); break;
                    case 0xAD: LDA(absolute()); break;
                    case 0x85: STA(zeroPage()); break;
                    case 0xA5: LDA(zeroPage()); break;
                    // Immediate forms use no addressing helper, so they set the two-byte length
                    // themselves.
                    case 0x69: codeLength = 2; ADCimmediate(a); break;
                    case 0x65: ADC(zeroPage()); break;
                    case 0x75: ADC(zeroPageX()); break;
                    case 0x6D: ADC(absolute()); break;
                    case 0x7D: ADC(absoluteX()); break;
                    case 0x79: ADC(absoluteY()); break;
                    case 0x61: ADC(IndexedIndirect()); break;
                    case 0x71: ADC(IndirectIndexed()); break;
                    case 0x29: codeLength = 2; ANDimmediate(a); break;
                    case 0x25: AND(zeroPage()); break;
                    case 0x35: AND(zeroPageX()); break;
                    case 0x2D: AND(absolute()); break;
                    case 0x3D: AND(absoluteX()); break;
                    case 0x39: AND(absoluteY()); break;
                    case 0x21: AND(IndexedIndirect()); break;
                    case 0x31: AND(IndirectIndexed()); break;
                    case 0x0A: ASLA(); break;
                    case 0x06: ASL(zeroPage()); break;
                    case 0x16: ASL(zeroPageX()); break;
                    case 0x0E: ASL(absolute()); break;
                    case 0x1E: ASL(absoluteX()); break;
                    case 0x90: BRANCH(!FC); break;
                    case 0xB0: BRANCH(FC); break;
                    case 0x30: BRANCH(FN); break;
                    case 0xD0: BRANCH(!FZ); break;
                    case 0x10: BRANCH(!FN); break;
                    case 0x50: BRANCH(!FO); break;
                    case 0x70: BRANCH(FO); break;
                    case 0x24: BIT(zeroPage()); break;
                    case 0x2C: BIT(absolute()); break;
                    case 0x18: FC = false; break;
                    case 0xD8: FD = false; break;
                    case 0x58: FI = false; break;
                    case 0xB8: FO = false; break;
                    case 0xC9: codeLength = 2; CMPimmediate(a); break;
                    case 0xC5: CMP(zeroPage()); break;
                    case 0xD5: CMP(zeroPageX()); break;
                    case 0xDD: CMP(absoluteX()); break;
                    case 0xD9: CMP(absoluteY()); break;
                    case 0xC1: CMP(IndexedIndirect()); break;
                    case 0xD1: CMP(IndirectIndexed()); break;
                    case 0xE0: codeLength = 2; CPXimmediate(a); break;
                    case 0xE4: CPX(zeroPage()); break;
                    case 0xEC: CPX(absolute()); break;
                    case 0xC0: codeLength = 2; CPYimmediate(a); break;
                    case 0xC4: CPY(zeroPage()); break;
                    case 0xCC: CPY(absolute()); break;
                    case 0xC6: DEC(zeroPage()); break;
                    case 0xD6: DEC(zeroPageX()); break;
                    case 0xCE: DEC(absolute()); break;
                    case 0xDE: DEC(absoluteX()); break;
                    // DEX and DEY wrap 0 to 255 and set Z and N from the wrapped value.
                    case 0xCA: RegX = (RegX - 1) & 255; SetZN(RegX); break;
                    case 0x88: RegY = (RegY - 1) & 255; SetZN(RegY); break;
                    case 0x49: codeLength = 2; EORimmediate(a); break;
                    case 0x45: EOR(zeroPage()); break;
                    case 0x55: EOR(zeroPageX()); break;
                    case 0x4D: EOR(absolute()); break;
                    case 0x5D: EOR(absoluteX()); break;
                    case 0x59: EOR(absoluteY()); break;
                    case 0x41: EOR(IndexedIndirect()); break;
                    case 0x51: EOR(IndirectIndexed()); break;
                    case 0xE6: INC(zeroPage()); break;
                    case 0xF6: INC(zeroPageX()); break;
                    case 0xEE: INC(absolute()); break;
                    case 0xFE: INC(absoluteX()); break;
                    case 0xE8: RegX = (RegX + 1) & 255; SetZN(RegX); break;
                    case 0xC8: RegY = (RegY + 1) & 255; SetZN(RegY); break;

                    // Subtracting 3 cancels the final advance, so PC lands exactly on c.
                    case 0x4C: codeLength = 3; PC = c - 3; break;  // JMP
                    // The jump target is the little-endian word stored at address c.
                    case 0x6C: codeLength = 3; PC = read(c) + (read(c + 1) << 8) - 3; break; // JMP indirect

                    // Function Call - check for special bridge call
                    case 0x20:
                        {
                            // A host-service target runs instead of a call. PC+2 plus the default
                            // length 1 skips all three JSR bytes, and no return address is pushed.
                            if (SpecialFunctions(c))
                            {
                                PC = PC + 2;
                                break;
                            }
                            else
                            {
                                // Pushes PC+2, the address of the JSR's last byte, high byte
                                // first. RTS pulls low then high and step adds 1, so a JSR at
                                // 0x0600 pushes 0x0602 and returns to 0x0603.
                                codeLength = 3;
                                var ret = PC + 2;
                                push((ret & 0xFF00) >> 8);
                                push(ret & 0xFF);
                                PC = c - 3;
                                circularCall = c;
                                // Records the target so RTS can tell whether any call is still
                                // open.
                                pushCall(c);
                                break;
                            }
                        }

                    case 0xA9: codeLength = 2; LDAimmediate(a); break;
                    case 0xB5: LDA(zeroPageX()); break;
                    case 0xBD: LDA(absoluteX()); break;
                    case 0xB9: LDA(absoluteY()); break;
                    case 0xA1: LDA(IndexedIndirect()); break;
                    case 0xB1: LDA(IndirectIndexed()); break;
                    case 0xA2: codeLength = 2; LDXimmediate(a); break;
                    case 0xA6: LDX(zeroPage()); break;
                    case 0xB6: LDX(zeroPageY()); break;
                    case 0xAE: LDX(absolute()); break;
                    case 0xBE: LDX(absoluteY()); break;
                    case 0xA0: codeLength = 2; LDYimmediate(a); break;
                    case 0xA4: LDY(zeroPage()); break;
                    case 0xB4: LDY(zeroPageX()); break;
                    case 0xAC: LDY(absolute()); break;
                    case 0xBC: LDY(absoluteX()); break;
                    case 0x4A: LSRA(); break;
                    case 0x46: LSR(zeroPage()); break;
                    case 0x56: LSR(zeroPageX()); break;
                    case 0x4E: LSR(absolute()); break;
                    case 0x5E: LSR(absoluteX()); break;
                    case 0x09: codeLength = 2; ORAimmediate(a); break;
                    case 0x05: ORA(zeroPage()); break;
                    case 0x15: ORA(zeroPageX()); break;
                    case 0x0D: ORA(absolute()); break;
                    case 0x1D: ORA(absoluteX()); break;
                    case 0x19: ORA(absoluteY()); break;
                    case 0x01: ORA(IndexedIndirect()); break;
                    case 0x11: ORA(IndirectIndexed()); break;
                    // Pushes and pulls go to the separate stack array, not to ram.
                    case 0x48: push(RegA); break;
                    case 0x08: pushFlags(); break;
                    case 0x68: RegA = pull(); SetZN(RegA); break;
                    case 0x28: pullFlags(); break;
                    case 0x2A: ROLA(); break;
                    case 0x26: ROL(zeroPage()); break;
                    case 0x36: ROL(zeroPageX()); break;
                    case 0x2E: ROL(absolute()); break;
                    case 0x3E: ROL(absoluteX()); break;
                    case 0x6A: RORA(); break;
                    case 0x66: ROR(zeroPage()); break;
                    case 0x76: ROR(zeroPageX()); break;
                    case 0x6E: ROR(absolute()); break;
                    case 0x7E: ROR(absoluteX()); break;
                    // RTI pulls flags, then the return address low then high, and stores it minus
                    // 1 so the final advance lands exactly on the pulled address. It then lowers
                    // the call depth and clears inInterrupt; with breakOnRTI it also raises
                    // forceBreak tagged "RTI".
                    case 0x40: pullFlags(); var pc = pull(); var pc2 = pull(); pc += pc2 << 8; PC = pc - 1; pullCall(); inInterrupt = false; if (breakOnRTI) { forceBreak = true; forceBreakInfo = "RTI"; } break;
                    // An RTS with no open call throws, and the catch turns this into the returned
                    // "final return" message. Otherwise it pulls the address pushed by JSR, and
                    // step adds 1.
                    case 0x60: if (currentCallStack == 0) { throw new Exception("final return"); } pc = pull(); pc2 = pull(); pc += pc2 << 8; PC = pc; pullCall(); break;
                    case 0xE9: codeLength = 2; SBCimmediate(a); break;
                    case 0xE5: SBC(zeroPage()); break;
                    case 0xF5: SBC(zeroPageX()); break;
                    case 0xED: SBC(absolute()); break;
                    case 0xFD: SBC(absoluteX()); break;
                    case 0xF9: SBC(absoluteY()); break;
                    case 0xE1: SBC(IndexedIndirect()); break;
                    case 0xF1: SBC(IndirectIndexed()); break;
                    case 0x38: FC = true; break;
                    // Sets the decimal flag and raises forceBreak with an explanatory message; ADC
                    // and SBC never read FD.
                    case 0xF8: FD = true; forceBreak = true; forceBreakInfo = "Non Implemented Decimal Mode"; break;
                    case 0x78: FI = true; break;
                    case 0x95: STA(zeroPageX()); break;
                    case 0x8D: STA(absolute()); break;
                    case 0x9D: STA(absoluteX()); break;
                    case 0x99: STA(absoluteY()); break;
                    case 0x81: STA(IndexedIndirect()); break;
                    case 0x91: STA(IndirectIndexed()); break;
                    case 0x86: STX(zeroPage()); break;
                    case 0x96: STX(zeroPageY()); break;
                    case 0x8E: STX(absolute()); break;
                    case 0x84: STY(zeroPage()); break;
                    case 0x94: STY(zeroPageX()); break;
                    case 0x8C: STY(absolute()); break;
                    case 0xAA: RegX = RegA; SetZN(RegX); break;
                    case 0xA8: RegY = RegA; SetZN(RegY); break;
                    case 0xBA: RegX = RegS; SetZN(RegX); break;
                    case 0x8A: RegA = RegX; SetZN(RegA); break;
                    case 0x9A: RegS = RegX; break;  // no flags 
                    case 0x98: RegA = RegY; SetZN(RegA); break;
                    // This group of opcodes, 0x00 included, runs as one-byte no-ops.
                    case 0x00: break;
                    case 0x02: break;
                    case 0x1A: break;
                    case 0x3A: break;
                    case 0x5A: break;
                    case 0x72: break;
                    case 0x7A: break;
                    case 0x82: break;
                    case 0x92: break;
                    case 0xA7: break;
                    case 0xB2: break;
                    case 0xD2: break;
                    case 0xDA: break;
                    case 0xEA: break;
                    case 0xF2: break;
                    case 0xFA: break;
                    // These opcodes push, pull and transfer X and Y. The pulls set no flags, while
                    // the transfers set Z and N.
                    case 0x12: push(RegX); break;
                    case 0x22: RegX = pull(); break;
                    case 0x32: push(RegY); break;
                    case 0x42: RegY = pull(); break;
                    case 0x52: RegX = RegY; SetZN(RegX); break;
                    case 0x62: RegY = RegX; SetZN(RegY); break;
                    default:
                        // Returns before PC advances, so calling step again reports the same
                        // opcode.
                        return "Illegal Operation " + opcode;
                }

                // Runs before the advance; for a JSR it records the target already stored in
                // circularCall.
                trackCall(circularCall);
                PC = PC + codeLength;
            }
            catch (Exception ee)
            {
                return ee.Message;
            }

            return "";
        }

        /// <summary>
        /// Returns true when addr4 is one of 0xFFFB–0xFFFF, in which case the JSR is consumed as a
        /// host service; false lets step perform a normal call. Arguments and results pass in A, X
        /// and Y.
        /// </summary>
        private bool SpecialFunctions(int addr4)
        {
            if (addr4 == 0xFFFC)
            {
                // char set functions
                try
                {
                    // The file name's address is built from Y (high) and X (low). One character is
                    // taken per ram cell until a zero cell, with a limit of 1024 characters.
                    var fn0 = (RegY << 8) + RegX;
                    var fn = "";

                    for (int i = 0; i < 1024; i++)
                    {
                        var c = (char)ram[fn0++];
                        if (c == (char)0)
                            break;

                        fn = fn + c;
                    }

                    var fileInfo = new System.IO.FileInfo(fn);
                    // Result codes in A: 1 means no such file, 2 a size other than
                    // CharRom.SET_SIZE, 3 an A below the predefined set count, 0 added, and 4
                    // AddCharacterSet returned false; any exception gives 0xFF.
                    if (!fileInfo.Exists)
                        RegA = 1;
                    else if (fileInfo.Length != CharRom.SET_SIZE)
                        RegA = 2;
                    else if (RegA < CharRom.PredefineSets())
                        RegA = 3;
                    else
                        RegA = CharRom.AddCharacterSet(RegA, fn) ? 0 : 4;
                }
                catch
                {
                    RegA = 0xff;
                }

                return true;
            }
            else if (addr4 == 0xfffd)
            {
                // Blocks the calling thread for A seconds.
                Thread.Sleep(RegA * 1000);
                return true;
            }
            else if (addr4 == 0xfffb)
            {
                // Blocks for A milliseconds.
                Thread.Sleep(RegA);
                return true;
            }
            else if (addr4 == 0xfffe)
            {
                // A selects the function. Values other than 1, 2, 3 and 255 do nothing, and 255
                // throws, which step returns as its message.
                if (RegA == 1)// f-function 1 random
                    RegA = randomGen.Next(0, 256) & 255;

                else if (RegA == 2)    // function 2, returns nothing, but tracks clock
                    dtClock = DateTime.Now.Ticks;

                else if (RegA == 3)  // using clock from previous function, returns ticks since start 
                {
                    // DateTime ticks are 100 ns, so dividing by 10,000,000 gives whole seconds.
                    // Only the low 16 bits are returned: 300 seconds (0x12C) gives X=0x2C and
                    // Y=0x01.
                    int diff = (int)((DateTime.Now.Ticks - dtClock) / 10000000L);    // ticks in seconds
                    RegX = (int)diff & 255;       // low bit
                    RegY = (int)(diff >> 8) & 255; // next 16, dont use all 32 for the time being since we don't need it
                }
                else if (RegA == 255)
                    throw new Exception("*USER BREAK*");

                return true;
            }
            else if (addr4 == 0xffff)
            {
                // Prints A, X and Y in decimal, then the flags as True/False.
                BasicTerminal.WriteLn($"A={RegA}\nX={RegX}\nY={RegY}");
                BasicTerminal.WriteLn($"Z={FZ}\nC={FC}\nN={FN}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// calls is a ring buffer of recent distinct call targets and callCount counts consecutive
        /// repeats of each; lastCall starts at -1 so the first call never matches.
        /// </summary>
        int[] calls = new int[1000];
        int[] callCount = new int[1000];
        int lastCall = -1;
        public string forceBreakInfo = "";
        /// <summary>
        /// Targets of active JSRs, at most 128 deep.
        /// </summary>
        int[] callStack = new int[128];

        /// <summary>
        /// A of 0 means no call happened this step. A repeat of the previous target only bumps its
        /// count; otherwise the index advances modulo 1000, overwriting the oldest entry. The first
        /// record goes in slot 1, since currentCall starts at 0.
        /// </summary>
        private void trackCall(int a)
        {
            if (a == 0)
                return;

            if (a == lastCall )
            {
                callCount[currentCall]++;
                return;
            }

            lastCall = a;

            currentCall = (currentCall + 1) % calls.Length;
            calls[currentCall] = a;
            callCount[currentCall] = 1;
        }


        /// <summary>
        /// Only the low 8 bits are kept, so writing 0x1FF stores 0xFF.
        /// </summary>
        public void write(int addr, int r)
        {
            ram[addr] = (byte)r;
        }

        Random randomGen = new Random();

        /// <summary>
        /// Packs C, Z, I, D, B, V and N into bits 0–6, so C plus N gives 65. pullFlags decodes the
        /// same layout, so PHP followed by PLP restores all seven flags.
        /// </summary>
        private int flagsValue()
        {
            int value = 0x00;

            if (FC)
                value += 1;

            if (FZ)
                value += 2;

            if (FI)
                value += 4;

            if (FD)
                value += 8;

            if (FB)
                value += 16;

            if (FO)
                value += 32;

            if (FN)
                value += 64;

            return value;
        }

        private void pushFlags()
        {
            int a = flagsValue();
            push(a);
        }

        private void pullFlags()
        {
            int a = pull();

            FC = (a & 1) != 0;
            FZ = (a & 2) != 0;
            FI = (a & 4) != 0;
            FD = (a & 8) != 0;
            FB = (a & 16) != 0;
            FO = (a & 32) != 0;
            FN = (a & 64) != 0;
        }

        //needed for the stack
        private void push(int a)
        {
            // Push stores and then decrements, while pull increments and then reads; RegS wraps
            // between 0 and 255. With RegS starting at 255, the first push lands in stack[255].
            stack[RegS] = (byte)a;
            RegS = ((RegS - 1) & 255);
        }

        private int pull()
        {
            RegS = ((RegS + 1) & 255);
            return stack[RegS];
        }


        /// <summary>
        /// Kept apart from ram, so pushed bytes are not seen by read or write.
        /// </summary>
        byte[] stack = new byte[256];
        /// <summary>
        /// The constructor replaces this with the caller's array.
        /// </summary>
        int[] ram = new int[65536];
        private int codeLength;
        public bool forceBreak;
        private static long counter;
        private int currentCall;
        private int callStackPtr;
        private int currentCallStack;
        private bool inInterrupt;
        private bool breakOnRTI;

        public int RegA;
        /// <summary>
        ///  Index Register X
        /// </summary>
        public int RegX;
        public int RegY;
        public int RegS; // (initial value of $FF)
        private int PC;

        public bool FZ;
        public bool FN;

        public bool FI;
        public bool FC;
        public bool FO;
        public bool FD;
        public bool FB;

        // =========================
        private List<Assembler.AssemblerResult> assembled;
        private Assembler asm;
        private long dtClock;

        public Simulate(int[] ram)
        {
            // The caller's array is used in place, so the program's writes are visible to its
            // holder. An address at or beyond its length makes read and write throw.
            this.ram = ram;
            RegS = 255;
        }

        /// <summary>
        /// The depth is capped at 127, so deeper calls keep overwriting the last slot; pullCall
        /// never goes below 0.
        /// </summary>
        private void pushCall(int a)
        {
            callStack[currentCallStack] = a;
            currentCallStack = Math.Min(currentCallStack + 1, 127);
        }

        private void pullCall()
        {
            currentCallStack = Math.Max(currentCallStack - 1, 0);
        }

        internal void SetPC(int v)
        {
            PC = v;
        }

        /// <summary>
        /// Keeps the assembler output so ResetPC can find the program's start.
        /// </summary>
        internal void SetAssembled(Assembler _asm, List<Assembler.AssemblerResult> _assembled)
        {
            assembled = _assembled;
            this.asm = _asm;
        }

        /// <summary>
        /// Starts at the first result's Org; if SetAssembled was never called, PC is left
        /// unchanged.
        /// </summary>
        internal void ResetPC()
        {
            if (assembled != null)
                PC = assembled[0].Org;
        }

        /// <summary>
        /// Returns "" when sim is null or the dump throws.
        /// </summary>
        internal static string Dump(Simulate sim, string wild)
        {
            try
            {
                if (sim != null)
                    return sim.GetDump(wild);
            }
            catch { }
            return "";
        }

        private string GetDump(string wild)
        {
            try
            {

                var sb = new StringBuilder();

                // Fills sb from the whole memory array, filtered by wild.
                Assembler.GetDump(sb, ref ram, wild);

                return sb.ToString();

            }
            catch { }

            return "";
        }

        /// <summary>
        /// Returns "" when sim is null or formatting throws.
        /// </summary>
        internal static string DumpRegisters(Simulate sim)
        {
            try
            {
                if (sim != null)
                    return sim.GetRegisterDump();
            }
            catch { }
            return "";

        }

        /// <summary>
        /// Each register is masked to 8 bits and shown in hex and then decimal, so A=255 gives
        /// "A=FF 255".
        /// </summary>
        private string GetRegisterDump()
        {
            var sb = new StringBuilder();

            sb.AppendLine("A=" + (this.RegA & 255).ToString("X2") + " " + (this.RegA & 255).ToString());
            sb.AppendLine("X=" + (this.RegX & 255).ToString("X2") + " " + (this.RegX & 255).ToString());
            sb.AppendLine("y=" + (this.RegY & 255).ToString("X2") + " " + (this.RegY & 255).ToString());

            return sb.ToString();
        }
    }
}
