using System;
using System.Collections.Generic;
using System.IO;

namespace LordeNo
{
    /// <summary>
    /// Reads .tap and .tzx files into the TzxDef blocks that ULA.LoadSaveTapeWave plays (pilot, two sync
    /// pulses, data bits; lengths in T-states), and writes recorded blocks back as a .tzx.
    /// </summary>
    static class TapeFile
    {
        const int Pilot = 2168, Sync1 = 667, Sync2 = 735, Zero = 855, One = 1710;

        public static TzxDef[] Read(string Path)
        {
            byte[] f = File.ReadAllBytes(Path);
            return (f.Length >= 8 && System.Text.Encoding.ASCII.GetString(f, 0, 7) == "ZXTape!") ? ReadTzx(f) : ReadTap(f);
        }

        /// <summary>A .tap is a list of blocks, each a 16-bit length and then flag, data and checksum.</summary>
        static TzxDef[] ReadTap(byte[] f)
        {
            var blocks = new List<TzxDef>();
            for (int p = 0; p + 2 <= f.Length;)
            {
                int len = f[p] | f[p + 1] << 8;
                p += 2;
                Add(blocks, f, p, len, 0x10, Pilot, Sync1, Sync2, Zero, One);
                p += len;
            }
            return blocks.ToArray();
        }

        /// <summary>
        /// TZX: data blocks 0x10, 0x11 and 0x14 become TzxDef blocks. A pure tone (0x12) and a pulse sequence (0x13)
        /// before a pure data block give that block its pilot and sync lengths. Other blocks (pauses, texts,
        /// groups, ...) carry nothing the player uses and are skipped.
        /// </summary>
        static TzxDef[] ReadTzx(byte[] f)
        {
            var blocks = new List<TzxDef>();
            int pilot = Pilot, sync1 = Sync1, sync2 = Sync2;
            int p = 10;
            while (p < f.Length)
            {
                int id = f[p++];
                switch (id)
                {
                    case 0x10:
                        {
                            int len = W(f, p + 2);
                            Add(blocks, f, p + 4, len, id, Pilot, Sync1, Sync2, Zero, One);
                            p += 4 + len;
                            break;
                        }
                    case 0x11:
                        {
                            int len = W(f, p + 15) | f[p + 17] << 16;
                            Add(blocks, f, p + 18, len, id, W(f, p), W(f, p + 2), W(f, p + 4), W(f, p + 6), W(f, p + 8));
                            p += 18 + len;
                            break;
                        }
                    case 0x12: pilot = W(f, p); p += 4; break;
                    case 0x13:
                        if (f[p] >= 1) sync1 = W(f, p + 1);
                        if (f[p] >= 2) sync2 = W(f, p + 3);
                        p += 1 + 2 * f[p];
                        break;
                    case 0x14:
                        {
                            int len = W(f, p + 7) | f[p + 9] << 16;
                            Add(blocks, f, p + 10, len, id, pilot, sync1, sync2, W(f, p), W(f, p + 2));
                            pilot = Pilot; sync1 = Sync1; sync2 = Sync2;
                            p += 10 + len;
                            break;
                        }
                    case 0x15: p += 8 + (W(f, p + 5) | f[p + 7] << 16); break;
                    case 0x18: case 0x19: p += 4 + (int)D(f, p); break;
                    case 0x20: case 0x23: case 0x24: p += 2; break;
                    case 0x21: case 0x30: p += 1 + f[p]; break;
                    case 0x22: case 0x25: case 0x27: break;
                    case 0x26: p += 2 + 2 * W(f, p); break;
                    case 0x28: case 0x32: p += 2 + W(f, p); break;
                    case 0x2A: case 0x2B: p += 4 + (int)D(f, p); break;
                    case 0x31: p += 2 + f[p + 1]; break;
                    case 0x33: p += 1 + 3 * f[p]; break;
                    case 0x35: p += 14 + (int)D(f, p + 10); break;
                    case 0x5A: p += 9; break;
                    default: p += 4 + (int)D(f, p); break;   // later blocks start with their length
                }
            }
            return blocks.ToArray();
        }

        static int W(byte[] f, int p) => f[p] | f[p + 1] << 8;
        static uint D(byte[] f, int p) => (uint)(f[p] | f[p + 1] << 8 | f[p + 2] << 16 | f[p + 3] << 24);

        static void Add(List<TzxDef> Blocks, byte[] f, int p, int len, int id, int pilot, int sync1, int sync2, int zero, int one)
        {
            if (len == 0) return;   // the player needs at least the flag byte
            byte[] data = new byte[len];
            Array.Copy(f, p, data, 0, len);
            Blocks.Add(new TzxDef { DataBlock = data, TzxBlockID = id, Speed2168 = pilot, Speed667 = sync1, Speed735 = sync2, Speed855 = zero, Speed1710 = one });
        }

        /// <summary>Writes blocks as a TZX 1.20 file of standard speed data blocks (0x10) with a 1 s pause.</summary>
        public static void WriteTzx(string Path, TzxDef[] Blocks)
        {
            using (var w = new BinaryWriter(File.Create(Path)))
            {
                w.Write(System.Text.Encoding.ASCII.GetBytes("ZXTape!\x1A"));
                w.Write((byte)1); w.Write((byte)20);
                foreach (TzxDef b in Blocks)
                {
                    w.Write((byte)0x10);
                    w.Write((ushort)1000);
                    w.Write((ushort)b.DataBlock.Length);
                    w.Write(b.DataBlock);
                }
            }
        }
    }
}
