/*
 * Places assembled bytes into emulated memory images and converts paletted bitmaps into packed
 * bit-plane data. AsmWriteByte chooses one destination for each byte and stops at the first match:
 * MB03 SRAM pages, then Element RAM or ROM, then the DivIDE page window, then the classic
 * 16K-paged RAM for the model being assembled for. Each destination records who wrote the byte in
 * a parallel info array, so protected overlaps can be reported and the profiler can attribute the
 * byte. TryRebuildIndexedPng recovers an 8-bit indexed bitmap from a PNG palette, and
 * HGFX_BMP_Convert turns 8-bit pixel indices into mask and plane bytes. IsCopperAsm and
 * CopperSplitArgs help parse copper macro instructions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LordeNo;
internal static partial class LnxCompiler
{
    #region ASM
    /// <summary>
    /// Writes one assembled byte and records its metadata. The branches are checked in order (MB03,
    /// Element on model 128, DivIDE, classic RAM) and the first matching one returns. A write that
    /// is accepted increments AssembledBytes even when WriteCode is false. When WriteCode is false
    /// only metadata or counting happens: no memory is changed, and the classic path does not check
    /// the model. An error sets StopCompiler and returns without counting the byte.
    /// </summary>
    private static void AsmWriteByte(int Address, byte Bajt, int ErrorLine, string ErrorModule, byte Type)
    {
        // A negative address means no origin has been set yet, so nothing can be placed.
        if (Address < 0)
        {
            AddError(ErrorLine, ErrorModule, "No address specified (ORG missing?)");
            StopCompiler = true;
            return;
        }
        // RealAddress keeps the address before the PUT_offset shift. Every profiler call below
        // uses it, while memory placement uses the shifted Address. For example, Address 0x8000
        // with PUT_offset 0x1000 stores at 0x9000 but profiles as 0x8000.
        int RealAddress = Address & 0xffff;

        // Masking wraps the shifted address into 64K, so 0xFFFF plus an offset of 2 lands at
        // 0x0001.
        Address = (Address + PUT_offset) & 0xffff;

        if (MB03.Enable)
        {
            // In Element RAM-page mode the MB03 path is skipped completely, so the Element branch
            // further down can take the byte.
            if (!ElementaRampage)
                if (Address < 16384)   // MB03 RAM enable ?
                {
                    // The MB03 info array is grown only when MB03_TopMemUse has changed since the
                    // last resize. Existing entries are copied over, and new slots start as
                    // default structs.
                    if (MB03_TopMemUse != MB03_TopMemUse_OldVal)
                    {
                        MB03_TopMemUse_OldVal = MB03_TopMemUse;
                        // There are 8192 info slots per page. With MB03_TopMemUse = 3 the array
                        // has 4 * 8192 = 32768 entries.
                        RamInfoDef[] tmp = new RamInfoDef[(MB03_TopMemUse + 1) * 8192];
                        if (MB03_RAMinfo != null) Array.Copy(MB03_RAMinfo, tmp, Math.Min(MB03_RAMinfo.Length, tmp.Length));
                        MB03_RAMinfo = tmp;
                    }

                    // Area 0 maps CPU addresses 0x0000-0x1FFF to the selected SRAM page. A value
                    // of -1 means no page is selected, and the next branches are then tried.
                    if (AsmMB03RamPageArea0 != -1 && Address >= 0 && Address < 8192)
                    {
                        // Linear SRAM offset of the byte. Page 2 at address 0x1000 gives 2 * 8192
                        // + 4096 = 20480.
                        int pos = AsmMB03RamPageArea0 * 8192 + Address;
                        // A slot counts as occupied when its type is not 0xFF. An occupied slot is
                        // refused only if the earlier writer marked it Protected.
                        if (MB03_RAMinfo[pos].type != 0xff && MB03_RAMinfo[pos].Protected)
                        {
                            AddError(ErrorLine, ErrorModule, "MB03 Memory address overlap (A0)");
                            StopCompiler = true;
                            return;
                        }

                        if (WriteCode)
                        {
                            MB03.SRAM[pos] = Bajt;

                            // A fresh struct replaces the slot, so no field from the previous
                            // writer survives.
                            MB03_RAMinfo[pos] = new();
                            MB03_RAMinfo[pos].type = Type;
                            MB03_RAMinfo[pos].Module = ErrorModule;
                            MB03_RAMinfo[pos].LineInAsm = ErrorLine;
                            MB03_RAMinfo[pos].RamPage = AsmMB03RamPageArea0;
                            MB03_RAMinfo[pos].RealAdress = Address;
                            MB03_RAMinfo[pos].InstrUseLabel = LabelByUsed;
                            // The profiler location is built from group 4 and the SRAM page, so
                            // routines in different pages stay apart.
                            MB03_RAMinfo[pos].RoutineId = ProfRoutineNow(RealAddress, Profiler.LocCode(4, AsmMB03RamPageArea0));
                            MB03_RAMinfo[pos].Protected = ProtectOverlaps;
                        }
                        AssembledBytes++;
                        return;
                    }
                    else if (AsmMB03RamPageArea1 != -1 && Address >= 8192 && Address < 16384)
                    {
                        // Area 1 covers 0x2000-0x3FFF, so 8192 is subtracted before adding the
                        // page base. Page 1 at 0x2010 gives 8192 + 16 = 8208.
                        int pos = AsmMB03RamPageArea1 * 8192 + (Address - 8192);
                        if (MB03_RAMinfo[pos].type != 0xff && MB03_RAMinfo[pos].Protected)
                        {
                            AddError(ErrorLine, ErrorModule, "MB03 Memory address overlap (A1)");
                            StopCompiler = true;
                            return;
                        }

                        if (WriteCode)
                        {
                            MB03.SRAM[pos] = Bajt;

                            MB03_RAMinfo[pos] = new();
                            MB03_RAMinfo[pos].type = Type;
                            MB03_RAMinfo[pos].Module = ErrorModule;
                            MB03_RAMinfo[pos].LineInAsm = ErrorLine;
                            MB03_RAMinfo[pos].RamPage = AsmMB03RamPageArea1;
                            MB03_RAMinfo[pos].RealAdress = Address;
                            MB03_RAMinfo[pos].InstrUseLabel = LabelByUsed;
                            MB03_RAMinfo[pos].RoutineId = ProfRoutineNow(RealAddress, Profiler.LocCode(4, AsmMB03RamPageArea1));
                            MB03_RAMinfo[pos].Protected = ProtectOverlaps;
                        }
                        AssembledBytes++;
                        return;
                    }
                    else if ((MB03.Div_ControlRegister & Pass_E_NoCompiled)== Pass_E_NoCompiled || MB03.Trapped)
                    {       // Memory in Divide Pages - allow to fill
                        // Bytes below 0x2000 are dropped here, and only the 0x2000-0x3FFF window
                        // is redirected.
                        if (Address < 0x2000) return;
                        Address -= 0x2000;
                        // With control bits 5 and address 0x2100: 0x0100 + 5 * 0x2000 = 0xA100,
                        // which is stored at SRAM[0x8A100].
                        Address += (MB03.Div_ControlRegister & 0x3f)* 0x2000;
                        MB03.SRAM[Address + 0x80000] = Bajt;
                        return;
                    }
                    else if (MB03.Div_MAPRAM)
                    {       // Memory in Divide Pages - allow to fill
                        if (Address < 0x2000) return;
                        Address -= 0x2000;
                        Address += (MB03.Div_ControlRegister & 0x3f) * 0x2000;
                        // With MAPRAM set, page 3 is left unwritten, and the byte is still
                        // swallowed without counting.
                        if ((MB03.Div_ControlRegister & 0x3f) != 3)  MB03.SRAM[Address + 0x80000] = Bajt;
                        return;
                    }
                }
        }

        if (ULA.SelectedModel == 128)
        {
            if (ElementaRampage)
            {
                // Element RAM paging and an active Element ROM target cannot be combined, so the
                // byte is rejected.
                if (AsmWriteEROM != -1)
                {
                    AddError(ErrorLine, ErrorModule, "Element RAM / ROM conflict.");
                    StopCompiler = true;
                    return;
                }

                // Grows the Element info array in the same way as the MB03 one, driven by
                // ELEM_TopMemUse.
                if (ELEM_TopMemUse != ELEM_TopMemUse_OldVal)
                {
                    ELEM_TopMemUse_OldVal = ELEM_TopMemUse;
                    RamInfoDef[] tmp = new RamInfoDef[(ELEM_TopMemUse + 1) * 8192];
                    if (ELEM_RAMinfo != null) Array.Copy(ELEM_RAMinfo, tmp, Math.Min(ELEM_RAMinfo.Length, tmp.Length));
                    ELEM_RAMinfo = tmp;
                }

                // Each 8K bank of the 64K space has its own page slot. Address 0xA000 is bank 5.
                int Bank = Address / 8192;

                // If a bank has no page assigned (-1), the code falls through to the DivIDE and
                // classic paths.
                if (AsmElemRampageArea[Bank] != -1)
                {
                    int pos = AsmElemRampageArea[Bank] * 8192 + ((Address & 8191));
                    // If the selected page lies beyond the info array, the array is enlarged to
                    // hold that page. Page 7 with a 4-page array grows it to 8 * 8192 entries.
                    if (pos >= ELEM_RAMinfo.Length)
                    {
                        RamInfoDef[] tmp = new RamInfoDef[(AsmElemRampageArea[Bank] + 1) * 8192];
                        Array.Copy(ELEM_RAMinfo, tmp, ELEM_RAMinfo.Length);
                        ELEM_RAMinfo = tmp;
                    }
                    if (ELEM_RAMinfo[pos].type != 0xff && ELEM_RAMinfo[pos].Protected)
                    {
                        AddError(ErrorLine, ErrorModule, "Element Memory address overlap (" + Bank.ToString() + ")");
                        StopCompiler = true;
                        return;
                    }

                    if (WriteCode)
                    {
                        Element.eSRAM[pos] = Bajt;

                        ELEM_RAMinfo[pos] = new();
                        ELEM_RAMinfo[pos].type = Type;
                        ELEM_RAMinfo[pos].Module = ErrorModule;
                        ELEM_RAMinfo[pos].LineInAsm = ErrorLine;
                        ELEM_RAMinfo[pos].RamPage = AsmElemRampageArea[Bank];
                        ELEM_RAMinfo[pos].RealAdress = Address;
                        ELEM_RAMinfo[pos].InstrUseLabel = LabelByUsed;
                        ELEM_RAMinfo[pos].RoutineId = ProfRoutineNow(RealAddress, Profiler.LocCode(5, AsmElemRampageArea[Bank]));
                        ELEM_RAMinfo[pos].Protected = ProtectOverlaps;
                    }
                    AssembledBytes++;
                    return;
                }
            }
            else
            if (Address < 16384 && AsmWriteEROM != -1)
            {
                if (WriteCode)
                {
                    // Each ROM bank has 16384 info slots. Bank 2 at address 0x100 gives pos 32768
                    // + 256 = 33024.
                    int pos = AsmWriteEROM * 16384 + Address;

                    if (Z80.ROM_Read_Only)
                    {
                        AddError(ErrorLine, ErrorModule, "Write to Read Only Memory (" + Address.ToString() + ")");
                        StopCompiler = true;
                        return;
                    }

                    if (ELEM_ROMinfo[pos].type != 0xff && ELEM_ROMinfo[pos].Protected)
                    {
                        AddError(ErrorLine, ErrorModule, "Element ROM Memory address overlap (" + Address.ToString() + ")");
                        StopCompiler = true;
                        return;
                    }
                    // The ROM image is indexed by Element.ROM_Sada as well as by bank and address,
                    // while the info array uses the bank and address only.
                    Element.eROM[Element.ROM_Sada, AsmWriteEROM, Address] = Bajt;

                    ELEM_ROMinfo[pos] = new();
                    ELEM_ROMinfo[pos].type = Type;
                    ELEM_ROMinfo[pos].Module = ErrorModule;
                    ELEM_ROMinfo[pos].LineInAsm = ErrorLine;
                    ELEM_ROMinfo[pos].RamPage = AsmWriteEROM;
                    ELEM_ROMinfo[pos].RealAdress = Address;
                    ELEM_ROMinfo[pos].InstrUseLabel = LabelByUsed;
                    ELEM_ROMinfo[pos].RoutineId = ProfRoutineNow(RealAddress, Profiler.LocCode(6, AsmWriteEROM));
                    ELEM_ROMinfo[pos].Protected = ProtectOverlaps;
                }
                AssembledBytes++;
                return;
            }
        }

        // DivIDE window
        if (DivIDE.Enable && AsmDivideRamPage != -1)
            if (Address >= 0x2000 && Address <= 0x3fff)   // DivIDE RAM page
            {
                // The window address becomes a 0-0x1FFF offset inside the selected DivIDE page.
                // This offset is also what RealAdress receives below.
                Address -= 0x2000;
                bool okRange = true;
                // má smysl psát do stránek XT / IDE?
                switch (DivIDE.MemoryMapping)
                {
                    case 1: // IDE-XT
                        if (AsmDivideRamPage > 0x0f)
                            okRange = false;
                        break;

                    case 2: // IDE-V2
                        if (AsmDivideRamPage > 0x3f)
                            okRange = false;
                        break;

                    default: // IDE
                        if (AsmDivideRamPage > 0x03)
                            okRange = false;
                        break;
                }
                if (!okRange)
                {
                    AddError(ErrorLine, ErrorModule, "DivIDE RAM Page not exist.");
                    StopCompiler = true;
                    return;
                }

                if (Divide_RAMinfo[AsmDivideRamPage, Address].type != 0xff && Divide_RAMinfo[AsmDivideRamPage, Address].Protected)
                {
                    AddError(ErrorLine, ErrorModule, "DivIDE Memory address overlap");
                    StopCompiler = true;
                    return;
                }
                // The page type is marked in every pass, so a later pass sees the slot as
                // occupied, with the Protected flag still from the previous write.
                Divide_RAMinfo[AsmDivideRamPage, Address].type = Type;

                if (WriteCode)
                {
                    DivIDE.RAM[AsmDivideRamPage, Address] = Bajt;

                    Divide_RAMinfo[AsmDivideRamPage, Address] = new() { type = Type }; // the new slot keeps the byte type set above
                    Divide_RAMinfo[AsmDivideRamPage, Address].Module = ErrorModule;
                    Divide_RAMinfo[AsmDivideRamPage, Address].LineInAsm = ErrorLine;
                    Divide_RAMinfo[AsmDivideRamPage, Address].RamPage = AsmDivideRamPage;
                    Divide_RAMinfo[AsmDivideRamPage, Address].RealAdress = Address;
                    Divide_RAMinfo[AsmDivideRamPage, Address].InstrUseLabel = LabelByUsed;
                    Divide_RAMinfo[AsmDivideRamPage, Address].RoutineId = ProfRoutineNow(RealAddress, Profiler.LocCode(7, AsmDivideRamPage));
                    Divide_RAMinfo[AsmDivideRamPage, Address].Protected = ProtectOverlaps;
                }
                AssembledBytes++;
                return;
            }

        // ROM protection for the lower 16K applies only when code is actually written. Metadata
        // passes continue into the paging logic.
        if (Address < 16384 && Z80.ROM_Read_Only && WriteCode)
        {
            AddError(ErrorLine, ErrorModule, "Write to Read Only Memory");
            StopCompiler = true;
            return;
        }

        // Splits the 64K address into a 16K page and an offset. 0xC123 gives Partes 0x0123 and
        // Page 3 before the model remap.
        int Partes = Address & 16383;
        int Page = Address >> 14;

        // AsmForModel chooses how the four CPU quarters map onto RAMinfo and Z80.RAM page columns,
        // and how many extra RAM pages are accepted. Model codes not listed keep Page as it is.
        switch (AsmForModel)
        {
            case 1:
                if (AsmRamPage > 0)
                {
                    AddError(ErrorLine, ErrorModule, "RAM page" + AsmRamPage.ToString() + " don't exist");
                    StopCompiler = true;
                    return;
                }
                break;

            // For these models the lowest quarter becomes page 8 or 9 depending on AsmRomPage. The
            // others become 5, 2 and the paged AsmRamPage (0-7). 0xC000 with AsmRamPage 6 goes to
            // page 6.
            case 2: case 8: case 128:
                if (AsmRamPage > 7)
                {
                    AddError(ErrorLine, ErrorModule, "RAM page" + AsmRamPage.ToString() + " don't exist");
                    StopCompiler = true;
                    return;
                }
                switch (Page)
                {
                    case 0: if (AsmRomPage == 0) Page = 8; else Page = 9; break;
                    case 1: Page = 5; break;
                    case 2: Page = 2; break;
                    case 3: Page = AsmRamPage; break;
                }
                break;

            // Only RAM pages 0 and 1 are accepted. The upper two quarters shift by two per page,
            // so page 1 maps quarter 2 to 4 and quarter 3 to 5.
            case 4:
                if (AsmRamPage > 1)
                {
                    AddError(ErrorLine, ErrorModule, "RAM page" + AsmRamPage.ToString() + " don't exist");
                    StopCompiler = true;
                    return;
                }
                switch (Page)
                {
                    case 0: Page = 0; break;
                    case 1: Page = 1; break;
                    case 2: Page = 2 + AsmRamPage * 2; break;
                    case 3: Page = 3 + AsmRamPage * 2; break;
                }
                break;
            // Fixed remap of the four quarters onto pages 33, 32, 30 and 31. No extra RAM page is
            // allowed.
            case 16:
                if (AsmRamPage > 0)
                {
                    AddError(ErrorLine, ErrorModule, "Lamač RAM not supported");
                    StopCompiler = true;
                    return;
                }
                switch (Page)
                {
                    case 0: Page = 33; break;
                    case 1: Page = 32; break;
                    case 2: Page = 30; break;
                    case 3: Page = 31; break;
                }
                break;
            case 32:
                if (AsmRamPage > 0)
                {
                    AddError(ErrorLine, ErrorModule, "Troller RAM not supported");
                    StopCompiler = true;
                    return;
                }
                break;
        }

        // Occupancy is marked in every pass. Any exception from this store, such as a page outside
        // the array, is swallowed, and processing continues.
        try
        {
            RAMinfo[Partes, Page].type = Type;
        }
        catch
        {
        }
      
        if (WriteCode)
        {
            // Real writes must target the emulated model the code was assembled for. Otherwise two
            // errors name the required model and compilation stops.
            if (AsmForModel != ULA.SelectedModel)
            {
                AddError(ErrorLine, ErrorModule, "This code is optimized for " + ULA.ModelName(AsmForModel) + " model");
                AddError(ErrorLine, ErrorModule, "Please switch to " + ULA.ModelName(AsmForModel));
                StopCompiler = true;
                return;
            }

            // MinAdrWrite is -1 until the first write. Together with MaxAdrWrite it tracks the
            // span of addresses actually written.
            if (Address < MinAdrWrite || MinAdrWrite == -1) MinAdrWrite = Address;
            if (Address > MaxAdrWrite) MaxAdrWrite = Address;
            if (RAMinfo[Partes, Page].type != 0 && RAMinfo[Partes, Page].Protected)
            {
                int Ad = Address;
                // The warning is attached to the earlier writer's line and module, and the error
                // to the current line. Both places then appear in the error list.
                AddWarning(RAMinfo[Partes, Page].LineInAsm, RAMinfo[Partes, Page].Module, "(collision with original code in " + RAMinfo[Partes, Page].Module + ")", 1);
                AddError(ErrorLine, ErrorModule, "Memory address overlap at " + Ad.ToString() + " (" + (Ad.ToString("X4")) + "h)");
                StopCompiler = true;
                return;
            }

            Z80.RAM[Partes, Page] = Bajt;

            // Every stored byte is also passed to Z80.WriteToVideoram with its page and offset.
            Z80.WriteToVideoram(Bajt, Page, Partes);

            RAMinfo[Partes, Page].Module = ErrorModule;
            RAMinfo[Partes, Page].LineInAsm = ErrorLine;
            RAMinfo[Partes, Page].RamPage = Page;
            RAMinfo[Partes, Page].RealAdress = Address;
            RAMinfo[Partes, Page].InstrUseLabel = LabelByUsed;
            RAMinfo[Partes, Page].RoutineId = ProfRoutineNow(RealAddress, ProfLocClassic(Address,Page));
            RAMinfo[Partes, Page].Protected = ProtectOverlaps;
        }
        AssembledBytes++;
    }

    #endregion ASM
    #region HGFX_BPL

    /// <summary>
    /// Returns null whenever the file cannot be read, is not an indexed PNG, has a palette outside
    /// 1-256 entries, or contains a pixel colour that no palette entry matches. On success the
    /// caller owns the new bitmap. argbBmp must be the already-decoded image of the same file,
    /// because its pixels are matched back to the palette read from the raw file.
    /// </summary>
    public static Bitmap TryRebuildIndexedPng(string filePath, Bitmap argbBmp)
    {
        // 1) načíst chunky ručně
        byte[] png;
        try {
            png = System.IO.File.ReadAllBytes(filePath);
        } catch {
            return null;
        }

        // ověřit signaturu PNG
        if (png.Length < 8 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71 ||
                              png[4] != 13 || png[5] != 10 || png[6] != 26 || png[7] != 10)
            return null;

        int colorType = -1;
        System.Drawing.Color[] palette = null;
        byte[] trns = null;

        int p = 8;
        while (p + 8 <= png.Length)
        {
            // PNG chunk lengths are big-endian. A length with the top bit set becomes negative
            // here and stops the scan.
            int len = (png[p] << 24) | (png[p + 1] << 16) | (png[p + 2] << 8) | png[p + 3];
            string type = System.Text.Encoding.ASCII.GetString(png, p + 4, 4);
            int dataStart = p + 8;
            // A chunk that would run past the end of the file, counting its 4-byte CRC, ends the
            // scan instead of reading out of range.
            if (len < 0 || dataStart + len + 4 > png.Length) break;

            // Byte 9 of IHDR data is the PNG colour type. Only colour type 3, which uses a
            // palette, is accepted below.
            if (type == "IHDR" && len >= 13)
                colorType = png[dataStart + 9];
            else if (type == "PLTE")
            {
                // Each palette entry is three RGB bytes. Leftover bytes are ignored.
                int n = len / 3;
                palette = new System.Drawing.Color[n];
                for (int i = 0; i < n; i++)
                    palette[i] = System.Drawing.Color.FromArgb(255,
                        png[dataStart + i * 3], png[dataStart + i * 3 + 1], png[dataStart + i * 3 + 2]);
            }
            else if (type == "tRNS")
            {
                trns = new byte[len];
                Array.Copy(png, dataStart, trns, 0, len);
            }
            else if (type == "IEND")
                break;

            // Advances past the length, type, data and CRC fields to the next chunk.
            p = dataStart + len + 4;
        }

        if (colorType != 3 || palette == null || palette.Length == 0 || palette.Length > 256)
            return null;

        // 2) sestavit barevnou paletu (alpha z tRNS)
        var entries = new System.Drawing.Color[palette.Length];
        for (int i = 0; i < palette.Length; i++)
        {
            // tRNS may be shorter than the palette, and entries beyond it stay fully opaque.
            byte a = (trns != null && i < trns.Length) ? trns[i] : (byte)255;
            entries[i] = System.Drawing.Color.FromArgb(a, palette[i].R, palette[i].G, palette[i].B);
        }

        // 3) mapování barva → index
        var map = new System.Collections.Generic.Dictionary<int, byte>();
        for (int i = 0; i < entries.Length; i++)
        {
            int key = entries[i].ToArgb();
            // When two palette entries have the same ARGB value, the lower index wins, so pixels
            // always map to the first matching entry.
            if (!map.ContainsKey(key)) map[key] = (byte)i;
        }

        // 4) index s alpha=0 (pro barvy mimo mapu)
        int alphaIdx = -1, alphaCount = 0;
        for (int i = 0; i < entries.Length; i++)
            if (entries[i].A == 0) { alphaIdx = i; alphaCount++; }
        // A fallback index for transparent pixels is used only when exactly one palette entry is
        // fully transparent. With two or more it would be ambiguous, so it is disabled.
        if (alphaCount != 1) alphaIdx = -1;

        // 5) indexovaný bitmap, stejné rozměry
        Bitmap indexed;
        try {
            indexed = new Bitmap(argbBmp.Width, argbBmp.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
        } catch {
            return null;
        }
        var pal = indexed.Palette;
        // Unused palette slots beyond the PNG palette are filled with opaque black.
        for (int i = 0; i < entries.Length; i++) pal.Entries[i] = entries[i];
        for (int i = entries.Length; i < pal.Entries.Length; i++) pal.Entries[i] = System.Drawing.Color.FromArgb(255, 0, 0, 0);
        indexed.Palette = pal;

        // 6) převod pixelů (BGRA → index, pro neznámá ARGB → alphaIdx nebo false)
        var srcData = argbBmp.LockBits(new System.Drawing.Rectangle(0, 0, argbBmp.Width, argbBmp.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var dstData = indexed.LockBits(new System.Drawing.Rectangle(0, 0, indexed.Width, indexed.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
        bool ok = true;
        try
        {
            int srcStride = srcData.Stride, dstStride = dstData.Stride;
            // Row buffers are sized from the absolute stride, so padded rows are copied whole.
            byte[] rowBgra = new byte[Math.Abs(srcStride)];
            byte[] rowIdx = new byte[Math.Abs(dstStride)];
            for (int y = 0; y < argbBmp.Height && ok; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0 + y * srcStride, rowBgra, 0, rowBgra.Length);
                for (int x = 0; x < argbBmp.Width; x++)
                {
                    byte b = rowBgra[x * 4], g = rowBgra[x * 4 + 1], r = rowBgra[x * 4 + 2], a = rowBgra[x * 4 + 3];
                    byte idx;
                    // Any fully transparent pixel maps to the single transparent index whatever
                    // its RGB is, because decoders may change the RGB of transparent pixels.
                    if (a == 0 && alphaIdx != -1)
                        idx = (byte)alphaIdx;
                    else if (!map.TryGetValue(System.Drawing.Color.FromArgb(a, r, g, b).ToArgb(), out idx))
                    { ok = false; break; }
                    rowIdx[x] = idx;
                }
                System.Runtime.InteropServices.Marshal.Copy(rowIdx, 0, dstData.Scan0 + y * dstStride, rowIdx.Length);
            }
        }
        finally
        {
            indexed.UnlockBits(dstData);
            argbBmp.UnlockBits(srcData);
        }

        if (!ok) { indexed.Dispose(); return null; }
        return indexed;
    }
    public static byte[] HGFX_BMP_Convert(HGFXBPLconvertor_def INP, Bitmap bmp)
    {
        // The bitmap must be 8-bit indexed. Width * Height bytes are read from Scan0 as one
        // continuous run and passed to the array overload.
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
        byte[] InBuffer = new byte[bmp.Width * bmp.Height];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, InBuffer, 0, bmp.Width * bmp.Height);
        bmp.UnlockBits(data);
        return HGFX_BMP_Convert(INP, InBuffer, bmp.Width, bmp.Height);
    }

    public static byte[] HGFX_BMP_Convert(HGFXBPLconvertor_def INP, byte[] data, int bmpWidth, int bmpHeight)
    {
        // With BPL 0 the pixel indices are returned as they are, in the same array the caller
        // passed. Only the transparency swap is applied, in place.
        if (INP.BPL == 0)
        {
            // The swap exchanges the transparent index with 0. With Transparency 5, pixel 5
            // becomes 0 and pixel 0 becomes 5.
            if (INP.Transparency > 0)
                for (int i = 0; i < data.Length; i++)
                    if (data[i] == INP.Transparency) data[i] = 0; else
                    if (data[i] == 0) data[i] = (byte)INP.Transparency;

            return data;
        }
        int outBufLen;
        // Each plane holds one bit per pixel, and the mask adds one more plane. A 64x16 image has
        // 1024 pixels, which with BPL 2 and a mask gives 128 * 3 = 384 bytes.
        outBufLen = (data.Length / 8) * (INP.Mask ? INP.BPL + 1 : INP.BPL);

        if (INP.hFill256)
        {
            // Byte length of one sprite with all its planes. A 16x16 sprite with BPL 2 and no mask
            // is 2 * 16 * 2 = 64 bytes.
            int blokLen = INP.SpriteW / 8 * INP.SpriteH * (INP.Mask ? INP.BPL + 1 : INP.BPL);
            int pocet = outBufLen / blokLen;
            // Rounds the sprite block up to the next 256-byte boundary, so each sprite can start
            // on an aligned page. 64 becomes 256, and 300 becomes 512.
            if ((blokLen & 0xff) != 0) blokLen = (blokLen & 0xff00) + 256;
            outBufLen = blokLen * pocet;

        }

        // The compression buffer holds exactly one plane of one sprite.
        byte[] outBuffer = new byte[outBufLen], compBuffer = new byte[INP.CompressBpl ? (INP.SpriteW / 8) * INP.SpriteH : 0];
        int KamDoOut = 0, KamDoComp = 0;

        // https://codereview.stackexchange.com/questions/138962/convert-images-for-spectrum-cpc-and-c64
        for (int Line = 0; Line < bmpHeight; Line += INP.SpriteH)
        {
            for (int Column = 0; Column < bmpWidth; Column += INP.SpriteW)
            {
                if (INP.Mask)
                {
                    for (int Y = 0; Y < INP.SpriteH; Y++)
                        for (int X = 0; X < INP.SpriteW; X += 8)
                        {
                            byte MaskByte = 0;
                            byte Bit = 128;
                            for (int l = 0; l < 8; l++)
                            {
                                // The leftmost of each 8 pixels goes into bit 7.
                                int Barva = data[(Line + Y) * bmpWidth + X + l + Column];
                                if (INP.Transparency > 0)
                                    if (Barva == INP.Transparency) Barva = 0; else if (Barva == 0) Barva = INP.Transparency;
                                // A mask bit is set for every pixel whose index, after the
                                // transparency swap, is not 0.
                                if (Barva != 0) MaskByte |= Bit;
                                Bit >>= 1;
                            }
                            if (INP.CompressBpl)
                                compBuffer[KamDoComp++] = MaskByte; else
                                outBuffer[KamDoOut++] = MaskByte;
                        }
                    if (INP.CompressBpl)
                    {
                        int usedmask = compBuffer.Length;
                        // Each plane of each sprite is compressed on its own and appended. The
                        // buffer is then reallocated at full plane size for the next plane.
                        compBuffer = LnxArchive.LnxCompressor.LnxZxCompressV3(compBuffer);
                        for (int l = 0; l < compBuffer.Length; l++) outBuffer[KamDoOut++] = compBuffer[l];
                        compBuffer = new byte[usedmask];
                        KamDoComp = 0;
                    }
                }

                if (INP.ReverseBPL)
                {
                    // Reverse order emits the highest plane first. BPL 3 gives bit masks 4, 2, 1,
                    // while the normal branch below emits 1, 2, 4.
                    for (byte Bitek = (byte)(1 << (INP.BPL - 1)); Bitek > 0; Bitek >>= 1)
                    {
                        for (int Y = 0; Y < INP.SpriteH; Y++)
                            for (int X = 0; X < INP.SpriteW; X += 8)
                            {
                                byte bpl = 0, prom = 128;
                                for (int l = 0; l < 8; l++)
                                {
                                    int Barva = data[(Line + Y) * bmpWidth + X + l + Column];
                                    if (INP.Transparency > 0)
                                        if (INP.Transparency == Barva) Barva = 0; else if (Barva == 0) Barva = INP.Transparency;

                                    // Tests one index bit per pixel and packs it MSB-first. With
                                    // Bitek 2, index 3 sets the bit and index 4 does not.
                                    if ((Barva & Bitek) != 0) bpl |= prom; prom >>= 1;
                                }
                                if (INP.CompressBpl)
                                    compBuffer[KamDoComp++] = bpl; else
                                    outBuffer[KamDoOut++] = bpl;
                            }
                        if (INP.CompressBpl)
                        {
                            int usedmask = compBuffer.Length;
                            compBuffer = LnxArchive.LnxCompressor.LnxZxCompressV3(compBuffer);
                            for (int l = 0; l < compBuffer.Length; l++) outBuffer[KamDoOut++] = compBuffer[l];
                            compBuffer = new byte[usedmask];
                            KamDoComp = 0;
                        }
                    }
                }
                else
                {
                    for (int Bitek = 1; Bitek < (1 << INP.BPL); Bitek <<= 1)
                    {
                        for (int Y = 0; Y < INP.SpriteH; Y++)
                            for (int X = 0; X < INP.SpriteW; X += 8)
                            {
                                byte bpl = 0, prom = 128;
                                for (int l = 0; l < 8; l++)
                                {
                                    int Barva = data[(Line + Y) * bmpWidth + X + l + Column];
                                    if (INP.Transparency > 0)
                                        if (INP.Transparency == Barva) Barva = 0; else if (Barva == 0) Barva = INP.Transparency;

                                    if ((Barva & Bitek) != 0) bpl |= prom; prom >>= 1;
                                }
                                if (INP.CompressBpl)
                                    compBuffer[KamDoComp++] = bpl; else
                                    outBuffer[KamDoOut++] = bpl;
                            }
                        if (INP.CompressBpl)
                        {
                            int usedmask = compBuffer.Length;
                            compBuffer = LnxArchive.LnxCompressor.LnxZxCompressV3(compBuffer);
                            for (int l = 0; l < compBuffer.Length; l++) outBuffer[KamDoOut++] = compBuffer[l];
                            compBuffer = new byte[usedmask];
                            KamDoComp = 0;
                        }
                    }
                }
                // After each sprite the output is padded with zeros to a 256-byte boundary. This
                // matches the rounded size computed above.
                if (INP.hFill256)
                    while ((KamDoOut & 255) != 0) outBuffer[KamDoOut++] = 0;
            }
        }

        // Compressed output is shorter than the preallocated buffer, so only the KamDoOut bytes
        // produced are returned.
        if (INP.CompressBpl)
        {
            compBuffer = new byte[KamDoOut];
            for (int i = 0; i < KamDoOut; i++) compBuffer[i] = outBuffer[i];
            return compBuffer;
        }

        return outBuffer;
    }

    #endregion


    // ===== Sprite Copper – makro-custom instrukce =====

    /// <summary>Je jméno instrukce sadou custom copper makro (c_* kromě c_label/c_include)?</summary>
    private static bool IsCopperAsm(string Name)
    {
        // Exact, case-sensitive match against 24 macro names, so "C_END" returns false.
        switch (Name)
        {
            case "c_end": case "c_rgb": case "c_ret": case "c_int":
            case "c_waitbeam": case "c_skipbeam": case "c_skipeven": case "c_skipflag":
            case "c_skipcoll": case "c_waitlines": case "c_moveb": case "c_movew":
            case "c_sprw": case "c_sprb": case "c_loop": case "c_endl":
            case "c_jump": case "c_call": case "c_skip": case "c_palsel":
            case "c_addrgb": case "c_signal": case "c_skipodd": case "c_waitcpu": return true;
            default: return false;
        }
    }

    /// <summary>Rozdělí argumenty podle čárek, respektuje závorky (...) a uvozovky.</summary>
    private static List<string> CopperSplitArgs(string Text)
    {
        List<string> res = new List<string>();
        // depth counts open parentheses, start marks the beginning of the current argument, and q
        // is true inside double quotes.
        int depth = 0, start = 0;
        bool q = false;
        for (int i = 0; i < Text.Length; i++)
        {
            char c = Text[i];
            if (c == '"') q = !q;
            // Inside quotes, commas and parentheses are ignored. The closing quote flips q back
            // before the check.
            if (q) continue;
            // Only commas at depth 0 split. For example, a,(b,c),"x,y" yields a, (b,c) and "x,y".
            if (c == '(') depth++; else if (c == ')') depth--;
            else if (c == ',' && depth == 0) { res.Add(Text.Substring(start, i - start).Trim()); start = i + 1; }
        }
        string last = Text.Substring(start).Trim();
        // Empty input gives an empty list. A trailing comma still adds an empty last argument, so
        // "a," gives "a" and "".
        if (last != "" || res.Count > 0) res.Add(last);
        return res;
    }
}
