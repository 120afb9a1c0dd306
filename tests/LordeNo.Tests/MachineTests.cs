using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LordeNo.Tests
{
    public class MachineTests
    {
        /// <summary>Chooses a model as the window does (ChangeHW, Reset; blank ROMs when the build has none), the CPU thread held paused.</summary>
        internal static void Choose(int Model)
        {
            string roms = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Roms");
            Directory.CreateDirectory(Path.Combine(roms, "MB03"));
            Directory.CreateDirectory(Path.Combine(roms, "Customs"));
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "instr.lnx")))
                foreach (string r in new[] { "spectrum48.rom", "spectrum128a.rom", "spectrum128b.rom" })
                    if (!File.Exists(Path.Combine(roms, "Customs", r))) File.WriteAllBytes(Path.Combine(roms, "Customs", r), new byte[16384]);
            ZXspectrumForm.AppDataPath = Path.Combine(Path.GetTempPath(), "LordeNoTests") + "\\";
            AssemblerTests.StartModel(Model);
        }

        /// <summary>Holds the CPU thread another test started at its pause point.</summary>
        internal static void Pause()
        {
            Z80.CPU_pause = true;
            if (ULA.CPUrun == null || !ULA.CPUrun.IsAlive) { Z80.CPU_is_paused = true; return; }
            Thread.Sleep(20);       // a frame begun just before the flag was set clears CPU_is_paused first
            for (int t = 0; t < 300 && !Z80.CPU_is_paused; t++) Thread.Sleep(10);
        }

        static uint Rgb(int r, int g, int b) => 0xFF000000 | (uint)(b << 16) | (uint)(g << 8) | (uint)r;

        [Fact]
        public void Frame48KShowsInkPaperAndBorderFromVideoRam()
        {
            Choose(ULA.ModelSpectrum48);
            for (int i = 0; i < 0x1B00; i++) Z80.pokeb(0x4000 + i, 0);
            Z80.pokeb(0x4000, 0xF0);                 // first pixel byte: 4 ink, 4 paper pixels
            Z80.pokeb(0x5800, (5 << 3) | 2);         // attribute: paper cyan, ink red
            ULA.WritePort(0xFE, 4, 0xFE);            // border green
            uint[] shown = null;
            XNA.Present = (p, w, h) => { if (w == 640 && h == 480) shown = p; };
            try
            {
                ULA.VideoSyncReset();
                for (int t = 0; t < 312; t++) ULA.Ula_Beam_Sync(224);
                ULA.VideoSyncReset();
            }
            finally { XNA.Present = null; }

            int paper0 = 24 * 640 + 64;
            Assert.Equal(Rgb(0xB6, 0, 0), XNA.colorData[paper0]);
            Assert.Equal(Rgb(0xB6, 0, 0), XNA.colorData[paper0 + 7]);
            Assert.Equal(Rgb(0, 0xB6, 0xB6), XNA.colorData[paper0 + 8]);
            Assert.Equal(Rgb(0, 0xB6, 0), XNA.colorData[10 * 640 + 300]);
            Assert.NotNull(shown);
            Assert.Equal(Rgb(0xB6, 0, 0), shown[48 * 640 + 64]);
            Assert.Equal(Rgb(0xB6, 0, 0), shown[49 * 640 + 64]);
        }

        [Fact]
        public void Out7FFDPagesRamRomAndScreenUntilLocked()
        {
            Choose(ULA.ModelSpectrum128);
            ULA.WritePort(0xFD, 0x13, 0x7F);         // RAM 3 at 0xC000, ROM 1
            Assert.Equal(3, Z80.RamMap[3]);
            Assert.Equal(ULA.ZX128ROMb, Z80.RamMap[0]);
            Z80.pokeb(0xC000, 0x5A);
            Assert.Equal(0x5A, Z80.RAM[0, 3]);

            ULA.WritePort(0xFD, 0x0E, 0x7F);         // RAM 6, shadow screen
            Assert.Equal(6, Z80.RamMap[3]);
            Assert.Equal(7, ULA.VideoPage);
            Assert.Equal(ULA.ZX128ROMa, Z80.RamMap[0]);

            ULA.WritePort(0xFD, 0x21, 0x7F);         // RAM 1 and lock
            ULA.WritePort(0xFD, 0x04, 0x7F);         // ignored while locked
            Assert.Equal(1, Z80.RamMap[3]);
            ULA.Reset();
            Assert.Equal(0, Z80.RamMap[3]);
            ULA.WritePort(0xFD, 0x04, 0x7F);
            Assert.Equal(4, Z80.RamMap[3]);
        }

        [Fact]
        public void ElementGPortsMapCopperAndSpritesAndZonesPageESram()
        {
            Choose(ULA.ModelElement);
            ULA.WritePort(0x3B, 0x78, 0x7C);         // g-port 0x78: Copper on
            ULA.WritePort(0x3B, 0x01, 0x7D);
            Assert.True(Copper.Enabled);
            Z80.pokeb(0x8E00, 0x12);                 // list window
            Assert.Equal(0x12, Copper.List[0]);
            ULA.WritePort(0x3B, 0x70, 0x7C);         // g-port 0x70: Sprites on, registers at 0x6100
            ULA.WritePort(0x3B, 0x01, 0x7D);
            Z80.pokeb(0x6105, 0x34);
            Assert.Equal(0x34, Sprites.Regs[5]);

            ULA.WritePort(0x3B, 0x10, 0x7C);         // memory mode on, zone 0 paged to eSRAM page 300
            ULA.WritePort(0x3B, 0x02, 0x7D);
            ULA.WritePort(0x73, 0, 0);
            ULA.WritePort(0x53, 0x21, 0);            // eSRAM, lower 8 KB writable only
            ULA.WritePort(0x07, 300 & 0xFF, 0);
            ULA.WritePort(0x27, 300 >> 8, 0);
            Z80.pokeb(0x0001, 0x77);
            Assert.Equal(0x77, Element.eSRAM[300 * 8192 + 1]);
            Assert.Equal(0x77, Z80.peekB_Fast(0x0001));
            Assert.Equal(300 * 8192 + 1, Element.GetAbsAdr(0x0001, out bool rom));
            Assert.False(rom);
            Z80.pokeb(0x2001, 0x66);                 // upper half not writable: dropped
            Assert.NotEqual(0x66, Z80.peekB_Fast(0x2001));
            ULA.WritePort(0x3B, 0x00, 0x7D);         // memory mode off: the flash ROM again
            Assert.Equal(1, Element.GetAbsAdr(0x0001, out rom));
            Assert.True(rom);
        }

        [Fact]
        public void MB03AreaPortsSwitchSramPagesUnderTheRom()
        {
            Choose(ULA.ModelSpectrum48);
            bool was = Properties.Settings.Default.MB03;
            Properties.Settings.Default.MB03 = true;
            try
            {
                MB03.LoadSettings();
                Assert.True(MB03.Enable);
                ULA.WritePort(0x3B, 0x10, 0x7C);     // memory mode on
                ULA.WritePort(0x3B, 0x01, 0x7D);
                ULA.WritePort(0x53, 0x23, 0);        // SRAM in both halves, writable
                ULA.WritePort(0x07, 5, 0);
                ULA.WritePort(0x47, 9, 0);
                Z80.pokeb(0x0010, 0xAB);
                Z80.pokeb(0x2010, 0xCD);
                Assert.Equal(0xAB, MB03.SRAM[5 * 8192 + 0x10]);
                Assert.Equal(0xCD, MB03.SRAM[9 * 8192 + 0x10]);
                ULA.WritePort(0x07, 9, 0);           // page switch: Area0 now shows page 9
                Assert.Equal(0xCD, Z80.peekB_Fast(0x0010));
                ULA.WritePort(0x53, 0x20, 0);        // write protect: dropped
                Z80.pokeb(0x0010, 0x11);
                Assert.Equal(0xCD, MB03.SRAM[9 * 8192 + 0x10]);

                // Mode 10: the LCU below (writable with bit 0), SRAM page Area1 above (bit 1).
                ULA.WritePort(0x53, 0xA2, 0);
                MB03.SRAM[8 * 8192 + 0x10] = 0;      // the board's SRAM is kept from run to run
                Z80.pokeb(0x0010, 0x77);
                Z80.pokeb(0x2010, 0x5A);
                Assert.Equal(0, MB03.SRAM[8 * 8192 + 0x10]);
                Assert.Equal(0x5A, MB03.SRAM[9 * 8192 + 0x10]);
                ULA.WritePort(0x53, 0xA3, 0);
                Z80.pokeb(32, 0);                    // clears the inputs
                Z80.pokeb(0, 3); Z80.pokeb(4, 5); Z80.pokeb(8, 1); Z80.pokeb(12, 3);
                Assert.Equal(5, Z80.peekB_Fast(24)); // (3*5+1)/3
                Z80.pokeb(0, 6);
                Assert.Equal(10, Z80.peekB_Fast(24));
                // Display list from LCU 2048: colour 5 = RGB F84, then its low nibbles 123.
                foreach (var (adr, v) in new[] { (2048, 0x10), (2049, 5), (2050, 0x2F), (2051, 0x84), (2052, 0x31), (2053, 0x23) })
                    Z80.pokeb(adr, (byte)v);
                ULA.WritePort(0x3B, 200, 0x70);
                ULA.WritePort(0x3B, 1, 0x71);
                Z80.Tick(2);
                Assert.Equal(0x4488FFu, ULA.HGFX_IndexColors[5]);
                Z80.Tick(1);
                Assert.Equal(0x4382F1u, ULA.HGFX_IndexColors[5]);

                // Mode 8 in graphics mode 5: a byte's nibbles go to two pixels and read back.
                ULA.WritePort(0x3B, 0x01, 0x7C);
                ULA.WritePort(0x3B, 5, 0x7D);
                ULA.WritePort(0x53, 0x83, 0);
                Z80.pokeb(0x0010, 0xA5);
                Assert.Equal(0xA5, Z80.peekB_Fast(0x0010));
            }
            finally
            {
                Properties.Settings.Default.MB03 = was;
                MB03.Enable = false;
                MB03.Memory_dispose();
            }
        }

        [Fact]
        public void InterfaceChoiceSwitchesTheOthersOffAndSaaIsRefusedWhereItsPortsCollide()
        {
            Choose(ULA.ModelSpectrum48);
            ULA.HW_Enable(ULA.HW_MB03);
            ULA.HW_Enable(ULA.HW_Divide);
            Assert.True(DivIDE.Enable);
            Assert.False(MB03.Enable);
            ULA.HW_Enable(ULA.HW_D80);
            Assert.True(D80.Enable);
            Assert.False(DivIDE.Enable);
            ULA.HW_Enable(ULA.HW_ExtSRAM);
            Assert.False(MB03.Enable || DivIDE.Enable || D80.Enable);

            Choose(ULA.ModelDidaktikGama192);
            ULA.HW_Enable(ULA.HW_SAA);
            Assert.False(Audio.SAA_Enable);
            Assert.Equal("SAA HW Ports collide", XNA.Message);
            XNA.Message = "";
        }

        [Fact]
        public void DivIdeBootsFirmwareFromCustomsAndMovesSectorsOfTheSettingsImageThroughItsPorts()
        {
            // At 0: LBA 0 read into 0x4000 (INIR x2 on port 0xA3), written back as LBA 1 (OTIR x2), HALT.
            byte[] firmware = new byte[0x2000];
            new byte[] { 0xF3, 0x3E, 0xE0, 0xD3, 0xBB, 0xAF, 0xD3, 0xB7, 0xD3, 0xB3, 0xD3, 0xAF, 0x3C, 0xD3, 0xAB,
                0x3E, 0x20, 0xD3, 0xBF, 0x21, 0x00, 0x40, 0x01, 0xA3, 0x00, 0xED, 0xB2, 0xED, 0xB2,
                0x3E, 0x01, 0xD3, 0xAF, 0xD3, 0xAB, 0x3E, 0x30, 0xD3, 0xBF, 0x21, 0x00, 0x40, 0x01, 0xA3, 0x00,
                0xED, 0xB3, 0xED, 0xB3, 0x76 }.CopyTo(firmware, 0);
            string custom = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Roms", "Customs", "divide.rom");
            byte[] hdf = new byte[0x216 + 4 * 512];
            System.Text.Encoding.ASCII.GetBytes("RS-IDE\x1a\x11").CopyTo(hdf, 0);
            hdf[9] = 0x16; hdf[10] = 0x02;
            for (int i = 0; i < 512; i++) hdf[0x216 + i] = (byte)(i * 3 + 1);
            string image = Path.Combine(Path.GetTempPath(), "divide-" + Guid.NewGuid().ToString("N") + ".hdf");
            File.WriteAllBytes(image, hdf);
            try
            {
                Choose(ULA.ModelSpectrum48);
                File.WriteAllBytes(custom, firmware);
                Properties.Settings.Default.MB03_CF = image;
                ULA.HW_Enable(ULA.HW_Divide);
                ULA.Reset();                         // detaches the drives; the DivIDE inserts the settings' image again
                Pause();
                for (int i = 0; i < 2000; i++) Z80.Step();
                Assert.Equal(0x32, Z80.PC);          // past the HALT at 0x31: the firmware was run from 0 by automap
                for (int i = 0; i < 512; i++) Assert.Equal(hdf[0x216 + i], Z80.peekB_Fast(0x4000 + i));
            }
            finally
            {
                IDE.Remove_HDD(true);
                File.Delete(custom);
                ULA.ROM_DivIDE = null;
                Properties.Settings.Default.MB03_CF = "";
                ULA.HW_Enable(ULA.HW_ExtSRAM);
            }
            byte[] back = File.ReadAllBytes(image);
            Assert.Equal(hdf.Skip(0x216).Take(512), back.Skip(0x216 + 512).Take(512));
        }

        // Typing waits for the ROM to read the keyboard after a reset (a key taken while it still
        // starts is lost), then goes a key at a time.
        [Fact]
        public void RemoteKeyboardTypesExtendedModeAndEnterAKeyAtATime()
        {
            Choose(ULA.ModelSpectrum48);
            XNA.KeyboardRead = false;                        // as at the reset: the CPU thread of another test
            XNA.KeyboardReadFrames = 0;                      // may have run the ROM between it and the pause
            XNA.RemoteKeyboard = "qxLe";                     // CAPS+SYMBOL (extended mode), L, ENTER
            for (int i = 0; i < 20; i++) ULA.UlaSync();
            Assert.Equal(0xFF, ULA.Keyb_FE);                 // no ROM has read the keyboard yet
            for (int i = 0; i < 5; i++) { Machine.Run(0xDB, 0xFE); ULA.UlaSync(); }    // IN A,(FEh) each frame
            Assert.Equal(0xFF, ULA.Keyb_FE);
            Machine.Run(0xDB, 0xFE);
            ULA.UlaSync();
            Assert.Equal(0xFE, ULA.Keyb_FE);                 // CAPS SHIFT held with the next key...
            Assert.Equal(0xFD, ULA.Keyb_7F);                 // ...which is SYMBOL SHIFT
            for (int i = 0; i < 8; i++) ULA.UlaSync();        // held, released, then the next key
            Assert.Equal(0xFF, ULA.Keyb_FE);
            Assert.Equal(0xFD, ULA.Keyb_BF);                 // L
            for (int i = 0; i < 8; i++) ULA.UlaSync();
            Assert.Equal(0xFE, ULA.Keyb_BF);                 // ENTER
            Assert.Equal("", XNA.RemoteKeyboard);
        }

        [Fact]
        public void AyRegistersReadBackMaskedAndPerTurboSoundChip()
        {
            Choose(ULA.ModelSpectrum128);
            ULA.WritePort(0xFD, 7, 0xFF);            // select register 7
            ULA.WritePort(0xFD, 0xAB, 0xBF);         // write it
            Assert.Equal(0xAB, ULA.ReadPort(0xFD, 0xFF));
            ULA.WritePort(0xFD, 1, 0xFF);
            ULA.WritePort(0xFD, 0xFF, 0xBF);
            Assert.Equal(0x0F, ULA.ReadPort(0xFD, 0xFF));   // coarse tone keeps 4 bits

            Audio.TurboSound_Enable = true;
            try
            {
                ULA.WritePort(0xFD, 0xFE, 0xFF);     // chip 1
                ULA.WritePort(0xFD, 7, 0xFF);
                ULA.WritePort(0xFD, 0x38, 0xBF);
                Assert.Equal(0x38, ULA.ReadPort(0xFD, 0xFF));
                ULA.WritePort(0xFD, 0xFF, 0xFF);     // back to chip 0
                ULA.WritePort(0xFD, 7, 0xFF);
                Assert.Equal(0xAB, ULA.ReadPort(0xFD, 0xFF));
            }
            finally { Audio.TurboSound_Enable = false; }
        }
    
        static void GPort(int reg, int v) { ULA.WritePort(0x3B, (byte)reg, 0x7C); ULA.WritePort(0x3B, (byte)v, 0x7D); }

        [Fact]
        public void FastDmaCopiesRowsByModuloIntoESramWhileTheCpuWaits()
        {
            Choose(ULA.ModelElement);
            Z80.BreakPoints = Array.Empty<BreakPointDef>();
            GPort(0x40, 1);                          // FDMA on, registers at 0xFF00
            GPort(0x41, 0xFF);
            for (int i = 0; i < 8; i++) Z80.pokeb(0xC000 + i, 0x10 + i);
            // source 0xC000 (16-bit), 2 bytes then skip 2; destination eSRAM 0x000010 (24-bit); length 4
            int[] regs = { 3, 0x00, 4, 0xC0, 5, 2, 6, 0, 7, 2, 8, 0, 16, 5, 20, 0x10, 21, 0, 22, 0, 23, 4, 24, 0, 25, 0 };
            for (int i = 0; i < regs.Length; i += 2) Z80.pokeb(0xFF00 + regs[i], regs[i + 1]);
            for (int i = 0; i < 6; i++) Z80.pokeb(0x8000 + i, new byte[] { 0x3E, 0x00, 0x32, 0x00, 0xFF, 0x00 }[i]);   // LD A,0 : LD (FF00h),A : NOP
            Z80.PC = 0x8000;
            Z80.StepTimed(); Z80.StepTimed();
            Assert.Equal(4, ULA.FLDIR_LengthT);
            while (ULA.FLDIR_LengthT > 0) { Z80.StepTimed(); Assert.Equal(0x8005, Z80.PC); }
            Assert.Equal(new byte[] { 0x10, 0x11, 0x14, 0x15 }, new[] { Element.eSRAM[0x10], Element.eSRAM[0x11], Element.eSRAM[0x12], Element.eSRAM[0x13] });
            Z80.StepTimed();
            Assert.Equal(0x8006, Z80.PC);
        }

        [Fact]
        public void Z80DmaHoldsTheCpuForEachByteAndCountsInTheProfilersDmaRow()
        {
            // The Z80-DMA setting is the other models'; the Element has its own port 0x2E (off here).
            bool was = Properties.Settings.Default.DMA;
            Properties.Settings.Default.DMA = true;
            try
            {
                Choose(ULA.ModelElement);
                Assert.False(DMA.DMA_enable);
                Choose(ULA.ModelSpectrum48);
                Assert.True(DMA.DMA_enable);
                Z80.BreakPoints = Array.Empty<BreakPointDef>();
                for (int i = 0; i < 4; i++) { Z80.pokeb(0xC000 + i, 0x20 + i); Z80.pokeb(0xD000 + i, 0); }
                Z80.pokeb(0x8000, 0);                // NOP
                Z80.PC = 0x8000;
                // WR0 A->B, port A 0xC000, length 4; WR1/WR2 memory, incrementing; WR4 port B 0xD000; LOAD; ENABLE
                foreach (int v in new[] { 0x7D, 0x00, 0xC0, 0x04, 0x00, 0x14, 0x10, 0xAD, 0x00, 0xD0, 0xCF, 0x87 })
                    ULA.WritePort(0x0B, (byte)v, 0);
                Profiler.Reset();
                Profiler.Enabled = true;
                long t0 = Z80.Tstates;
                for (int i = 0; i < 4; i++)
                {
                    Assert.True(DMA.DMA_Busy);
                    Z80.StepTimed();
                    Assert.Equal(0x8000, Z80.PC);    // the CPU waits
                }
                Assert.False(DMA.DMA_Busy);
                Profiler.Enabled = false;
                Assert.Equal(4 * 6, Z80.Tstates - t0);
                Assert.Equal(4 * 6, Profiler.Snapshot().Special[1]);
                Assert.Equal(new byte[] { 0x20, 0x21, 0x22, 0x23 }, new[] { Z80.peekB_Fast(0xD000), Z80.peekB_Fast(0xD001), Z80.peekB_Fast(0xD002), Z80.peekB_Fast(0xD003) });
                Z80.StepTimed();
                Assert.Equal(0x8001, Z80.PC);
            }
            finally
            {
                Profiler.Enabled = false;
                DMA.DMA_enable = false;
                Properties.Settings.Default.DMA = was;
            }
        }

        [Fact]
        public void HgfxFastClearClearsMaskedPlanesOfTheWriteBufferUntilNotBusy()
        {
            Choose(ULA.ModelElement);
            GPort(0x01, 4);                          // HGFX hi-res on, registers at 0x5B00
            for (int i = 0; i < 640 * 240; i++) { ULA.HGFXVideo[0, i] = 0xFF; ULA.HGFXVideo[1, i] = 0xFF; }
            Z80.pokeb(0x5B04, 0x0F);                 // planar mask
            Z80.pokeb(0x5B02, 1);                    // fast clear
            Z80.Tick(640 * 240 / 8 - 1);
            ULA.WritePort(0x3B, 0x2F, 0x7C);
            Assert.Equal(1, ULA.ReadPort(0x3B, 0x7D));   // busy
            Z80.Tick(1);
            Assert.Equal(0, ULA.ReadPort(0x3B, 0x7D));
            Assert.Equal(0xF0, ULA.HGFXVideo[0, 0]);
            Assert.Equal(0xF0, ULA.HGFXVideo[0, 640 * 240 - 1]);
            Assert.Equal(0xFF, ULA.HGFXVideo[1, 0]); // the other buffer stays
        }
}
}
