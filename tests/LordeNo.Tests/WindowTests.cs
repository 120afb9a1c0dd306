/*
 * Covers tape files, the tape player's pulse output, BASIC tokenising and keyboard input. TAP and
 * TZX files are read into TzxDef blocks that carry their pulse lengths, and written TZX is read
 * back. LoadSaveTapeWave steps one block through its pulses, and the key handlers of the main
 * window set the ULA keyboard half-rows or PS/2 scan codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LordeNo.Tests
{
    public class WindowTests
    {
        static string TempFile(string ext, byte[] data)
        {
            string p = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
            File.WriteAllBytes(p, data);
            return p;
        }

        [Fact]
        public void TapHeaderAndDataBlocksBecomeStandardSpeedBlocks()
        {
            byte[] header = new byte[19];
            // A 19-byte header with flag 0 and type 3, whose name is padded to 10 characters;
            // every TAP block is preceded by its 2-byte little-endian length.
            header[0] = 0x00; header[1] = 3;
            "test      ".Select(c => (byte)c).ToArray().CopyTo(header, 2);
            byte[] data = { 0xFF, 1, 2, 3, 0xFF };
            byte[] tap = new byte[] { 19, 0 }.Concat(header).Concat(new byte[] { 5, 0 }).Concat(data).ToArray();

            TzxDef[] blocks = TapeFile.Read(TempFile(".tap", tap));

            Assert.Equal(2, blocks.Length);
            Assert.Equal(header, blocks[0].DataBlock);
            Assert.Equal(data, blocks[1].DataBlock);
            // Plain TAP blocks become standard blocks (ID 0x10) with the ROM timings: pilot 2168,
            // sync 667 and 735, zero bit 855, one bit 1710.
            Assert.All(blocks, b => Assert.Equal(new[] { 0x10, 2168, 667, 735, 855, 1710 },
                new[] { b.TzxBlockID, b.Speed2168, b.Speed667, b.Speed735, b.Speed855, b.Speed1710 }));
        }

        [Fact]
        public void TzxTurboAndPureDataBlocksCarryTheirPulseLengths()
        {
            var f = new MemoryStream();
            var w = new BinaryWriter(f);
            // TZX signature, then version 1.20.
            w.Write("ZXTape!\x1A".Select(c => (byte)c).ToArray()); w.Write((byte)1); w.Write((byte)20);
            w.Write((byte)0x30); w.Write((byte)2); w.Write((ushort)0x4948);                  // text, skipped
            // Turbo block: pilot, sync1, sync2, zero and one lengths, then a pilot count of 3000,
            // 8 used bits, a 500 ms pause and a 24-bit length of 2.
            w.Write((byte)0x11); foreach (ushort v in new ushort[] { 2000, 600, 700, 800, 1600, 3000 }) w.Write(v);
            w.Write((byte)8); w.Write((ushort)500); w.Write((ushort)2); w.Write((byte)0); w.Write(new byte[] { 0xFF, 0x42 });
            w.Write((byte)0x20); w.Write((ushort)1000);                                        // pause, skipped
            // A pure tone of 100 pulses of 1900, then two sync pulses of 500 and 550, then pure
            // data with zero 400, one 800, 8 used bits, no pause, length 1, and byte 0x7E.
            w.Write((byte)0x12); w.Write((ushort)1900); w.Write((ushort)100);                  // pure tone
            w.Write((byte)0x13); w.Write((byte)2); w.Write((ushort)500); w.Write((ushort)550); // sync pulses
            w.Write((byte)0x14); w.Write((ushort)400); w.Write((ushort)800); w.Write((byte)8); w.Write((ushort)0);
            w.Write((ushort)1); w.Write((byte)0); w.Write((byte)0x7E);
            // A standard block with no pause and one data byte; it must keep the default pilot.
            w.Write((byte)0x10); w.Write((ushort)0); w.Write((ushort)1); w.Write((byte)0x00);

            TzxDef[] b = TapeFile.Read(TempFile(".tzx", f.ToArray()));

            // Only blocks that carry data become entries; the text, pause, tone and pulse blocks
            // do not.
            Assert.Equal(new[] { 0x11, 0x14, 0x10 }, b.Select(x => x.TzxBlockID));
            Assert.Equal(new byte[] { 0xFF, 0x42 }, b[0].DataBlock);
            Assert.Equal(new[] { 2000, 600, 700, 800, 1600 }, new[] { b[0].Speed2168, b[0].Speed667, b[0].Speed735, b[0].Speed855, b[0].Speed1710 });
            // The tone and the sync pulses are folded into the pure data entry as its pilot (1900)
            // and sync lengths (500 and 550).
            Assert.Equal(new[] { 1900, 500, 550, 400, 800 }, new[] { b[1].Speed2168, b[1].Speed667, b[1].Speed735, b[1].Speed855, b[1].Speed1710 });
            Assert.Equal(2168, b[2].Speed2168);   // tone and sync apply only to the pure data block after them
        }

        [Fact]
        public void RecordedBlocksSavedAsTzxReadBack()
        {
            // Both blocks are written as ID 16, so the one read back gets the standard one-bit
            // length of 1710.
            var rec = new[] { new TzxDef { DataBlock = new byte[] { 0, 1, 2 }, TzxBlockID = 16 }, new TzxDef { DataBlock = new byte[] { 0xFF, 9 }, TzxBlockID = 16 } };
            string p = TempFile(".tzx", new byte[0]);

            TapeFile.WriteTzx(p, rec);

            TzxDef[] back = TapeFile.Read(p);
            Assert.Equal(rec.Select(x => x.DataBlock), back.Select(x => x.DataBlock));
            Assert.Equal(1710, back[1].Speed1710);
        }

        [Fact]
        public void TapePlayerChangesLevelAtEveryStepOfABlock()
        {
            ULA.TapeBlocks = new[] { new TzxDef { DataBlock = new byte[] { 0xFF, 0x00 }, TzxBlockID = 0x10, Speed2168 = 2168, Speed667 = 667, Speed735 = 735, Speed855 = 855, Speed1710 = 1710 } };
            ULA.TapeBlockNo = 0;
            ULA.TapeWaveGen = 0;
            var steps = new List<int[]>();
            // Each call produces one step of the wave, and the loop ends when TapeWaveGen reaches
            // 11; Mic and the ticks to the next call are recorded for each step.
            do { ULA.LoadSaveTapeWave(); steps.Add(new[] { ULA.Mic, Z80.TapeSimulatorTicksToCall }); } while (ULA.TapeWaveGen != 11);
            ULA.TapeBlocks = null;

            for (int i = 2; i < steps.Count; i++)
                Assert.NotEqual(steps[i - 1][0], steps[i][0]);   // no step holds the level of the one before
            // Each bit takes two pulses, so the eight one-bits of 0xFF give 16 steps of 1710 and
            // the eight zero-bits of 0x00 give 16 steps of 855.
            Assert.Equal(16, steps.Count(s => s[1] == 1710));
            Assert.Equal(16, steps.Count(s => s[1] == 855));
        }

        [Fact]
        public void BasicLineTurnsIntoTokens()
        {
            // A keyword becomes its one-byte token, and other characters pass through as ASCII;
            // "LOAD \"\"CODE" keeps its two quotes between the two tokens.
            Assert.Equal(new byte[] { 236, (byte)'1', (byte)'0', 32 }, EmuLib.ChangeTokens("GO TO 10", 4));
            Assert.Equal(new byte[] { 217, (byte)'2', (byte)':', 32, 255 }, EmuLib.ChangeTokens("INK 2: COPY", 5));
            Assert.Equal(new byte[] { 239, 34, 34, 175 }, EmuLib.ChangeTokens("LOAD \"\"CODE", 4));
        }

        [Fact]
        public void KeysSetAndReleaseTheirMatrixBits()
        {
            // The matrix rows are active low: a pressed key clears its bit, so A clears bit 0 of
            // row FD.
            using (var form = new ZXspectrumForm())
            {
                form.ZXspectrumForm_KeyDown(form, new KeyEventArgs(Keys.A));
                Assert.Equal(0xFE, ULA.Keyb_FD);
                form.ZXspectrumForm_KeyDown(form, new KeyEventArgs(Keys.ShiftKey));
                form.ZXspectrumForm_KeyDown(form, new KeyEventArgs(Keys.Back));
                Assert.Equal(0xFE, ULA.Keyb_EF);              // Backspace = CAPS SHIFT + 0
                form.ZXspectrumForm_KeyUp(form, new KeyEventArgs(Keys.Back));
                // Shift is still held down, so releasing Backspace clears only its 0 key, and CAPS
                // SHIFT stays set in row FE.
                Assert.Equal(0xFE, ULA.Keyb_FE);              // Shift still holds CAPS SHIFT
                Assert.Equal(0xFF, ULA.Keyb_EF);
                form.ZXspectrumForm_KeyUp(form, new KeyEventArgs(Keys.A));
                form.ZXspectrumForm_KeyUp(form, new KeyEventArgs(Keys.ShiftKey));
                form.ZXspectrumForm_KeyDown(form, new KeyEventArgs(Keys.ControlKey));
                // Control on its own clears bit 1 of row 7F, the SYMBOL SHIFT key.
                Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFD }, new[] { ULA.Keyb_FD, ULA.Keyb_FE, ULA.Keyb_7F });
                form.ZXspectrumForm_KeyUp(form, new KeyEventArgs(Keys.ControlKey));
            }
        }

        [Fact]
        public void Ps2KeyboardGetsSet2ScanCodes()
        {
            using (var form = new ZXspectrumForm())
            {
                // PS2_Keyboard_Enable is static, so it is set back to false at the end.
                ZXspectrumForm.PS2_Keyboard_Enable = true;
                PS2Fifo.Clear();
                form.ZXspectrumForm_KeyDown(form, new KeyEventArgs(Keys.A));
                Assert.Equal(new byte[] { 0x1C, 1 }, new[] { ULA.uScanCode, ULA.uKeyStat });
                form.ZXspectrumForm_KeyUp(form, new KeyEventArgs(Keys.A));
                Assert.Equal(2, ULA.uKeyStat);
                // The set 2 make code for A is 0x1C and the break code is F0 1C, both queued in
                // the FIFO; uKeyStat is 1 on a press and 2 on a release.
                Assert.Equal(new byte[] { 0x1C, 0xF0, 0x1C }, new[] { PS2Fifo.Pop(), PS2Fifo.Pop(), PS2Fifo.Pop() });
                ZXspectrumForm.PS2_Keyboard_Enable = false;
            }
        }
    }
}
