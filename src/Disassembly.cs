namespace LordeNo
{
    /// <summary>
    /// One disassembled instruction. Instrukce starts empty, so an opcode missing from the
    /// tables leaves text to work on.
    /// </summary>
    public class Disassembly
    {
        public int AdresaInstrukce, AdresaNasledujiciInstrukce, JumpToAddress;
        public string Navesti = "", Instrukce = "", InstrukceDisassebled = "";
    }
}
