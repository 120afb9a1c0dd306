/*
 * Loads seven instruction text tables from a compressed archive in the application's Content
 * folder into a static array, one string per table, decoded with the system default encoding.
 */
using System.Text;
using LnxArchive;

namespace LordeNo
{
	class InstructionTable
	{
		/// <summary>
		/// Slots follow the archive entry names: 0 unprefixed, then CB, DD, DDCB, ED, FD, FDCB;
		/// every slot stays null until LoadInstruction runs.
		/// </summary>
		public static string[] SeznamInstrukci = new string[7];

		public static void LoadInstruction()
		{
			LnxCompressor comp = new LnxArchive.LnxCompressor();
			// ArchiveData must be set before any ExtractFile call; if the file is missing,
			// ReadAllBytes throws.
			comp.ArchiveData = System.IO.File.ReadAllBytes(ZXspectrumForm.AppPath + @"Content\instr.lnx");

			SeznamInstrukci[0] = Encoding.Default.GetString(comp.ExtractFile("0_instr.txt"));
			SeznamInstrukci[1] = Encoding.Default.GetString(comp.ExtractFile("1_instrCB.txt"));	
			SeznamInstrukci[2] = Encoding.Default.GetString(comp.ExtractFile("2_instrDD.txt"));	
			SeznamInstrukci[3] = Encoding.Default.GetString(comp.ExtractFile("3_instrDDCB.txt"));	
			SeznamInstrukci[4] = Encoding.Default.GetString(comp.ExtractFile("4_instrED.txt"));	
			SeznamInstrukci[5] = Encoding.Default.GetString(comp.ExtractFile("5_instrFD.txt"));	
			SeznamInstrukci[6] = Encoding.Default.GetString(comp.ExtractFile("6_instrFDCB.txt"));	
		}
	}
}
