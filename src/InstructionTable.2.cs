/*
 * Loads the Z80 instruction text tables from the Content\instr.lnx archive into SeznamInstrukci,
 * one string per opcode group: plain, CB, DD, DDCB, ED, FD and FDCB, at indexes 0 to 6.
 */
using System.Text;
using System.IO;
using LnxArchive;

namespace LordeNo {
    class InstructionTable {
        public static string[] SeznamInstrukci = new string[7];

        /// <summary>
        /// Each text is decoded with Encoding.Default, whose code page depends on the platform.
        /// This must run before the tables are read, because they start out null.
        /// </summary>
        public static void LoadInstruction() {
            LnxCompressor ln = new LnxCompressor();
            ln.ArchiveData = File.ReadAllBytes(ZXspectrumForm.AppPath + "Content\\instr.lnx");
            SeznamInstrukci[0] = Encoding.Default.GetString(ln.ExtractFile("0_instr.txt"));
            SeznamInstrukci[1] = Encoding.Default.GetString(ln.ExtractFile("1_instrCB.txt"));
            SeznamInstrukci[2] = Encoding.Default.GetString(ln.ExtractFile("2_instrDD.txt"));
            SeznamInstrukci[3] = Encoding.Default.GetString(ln.ExtractFile("3_instrDDCB.txt"));
            SeznamInstrukci[4] = Encoding.Default.GetString(ln.ExtractFile("4_instrED.txt"));
            SeznamInstrukci[5] = Encoding.Default.GetString(ln.ExtractFile("5_instrFD.txt"));
            SeznamInstrukci[6] = Encoding.Default.GetString(ln.ExtractFile("6_instrFDCB.txt"));
        }

    }
}
