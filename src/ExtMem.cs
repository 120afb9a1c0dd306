namespace LordeNo
{
    public class ExtMem
    {
        public static string Error_text = "";
        //
        public static int _map = 0; // RPG number for RPiG map
        public static int _id0 = 0; // RPG number for RPG block Id table
        public static byte _gid = 0;

        //
        public static bool Reset() // Returns false, if memory size isn't 16 MB
        {
            int eMemMax = Element.ElementMaxPages_protected;

            if (eMemMax != 2432) // Element/Xenon Memory 16 MB
            {
                Error_text = "ExtMem requires 16 MB Element memory (2432 RPG), now " + eMemMax.ToString() + " (0x0100)";
                return false;
            }

            //
            _map = eMemMax - 2; // map is block 2,430
            _id0 = eMemMax - 6; // block 2,426

            // write block numbers of map and id table
            int adr = (eMemMax - 1) << 13;
            Element.WriteESRAM(adr + 122, (byte)(_map & 0xFF));
            Element.WriteESRAM(adr + 123, (byte)(_map >> 8));
            Element.WriteESRAM(adr + 124, (byte)(_id0 & 0xFF));
            Element.WriteESRAM(adr + 125, (byte)(_id0 >> 8));

            //
            int a1 = _id0;
            int a2 = 0;
            adr = _map << 13;
            int i= 0;
            for (; i < a1; i++)
            {
                Element.WriteESRAM(adr + a2++, 0x00);
                Element.WriteESRAM(adr + a2++, 0x40); // occupied
            }

            // Parked part of mem
            for (; i < 2560; i++)
            {
                Element.WriteESRAM(adr + a2++, 0x00);
                Element.WriteESRAM(adr + a2++, 0x80); // park
            }

            // RPG block Id (_id0)
            a1 = _id0 * 8192; // 1 RPG = 2^13
            a2 = 0;
            // 0x8000 bytes fill pages 2426 to 2429 with 0xFF, giving 2048 free 16-byte entries
            // that end where the map begins.
            while (a2 < 0x8000)
            {
                Element.WriteESRAM(a1++, 0xFF);
                a2++;
            }

            return true;
        }

        //
        // Allocate new block in mem by writing map and block id in mem
        //
        public static int Allocate(int Size, string Sign, out int RPG_Start)
        {
            RPG_Start = -1;

            //
            // Search free entry in id table _id0
            //
            int s0 = _id0 * 8192;
            int kb = 0;
            for (; kb < (0x10 * 2048); kb += 16) // 16 Byte per entry
            {
                if ((Element.ReadESRAM(s0 + kb) | (Element.ReadESRAM(s0 + kb + 1) << 8)) == 0xFFFF)
                {
                    break;
                }
            }
            // Both searches finish before any write, so a failure leaves the map and id table
            // unchanged.
            if (kb >= (0x10 * 2048))
            {
                Error_text = "ExtMem: No free space (0x0102)";
                return -1;
            }

            //
            // Search free range in RPiG map, 2 Byte per RPiG
            //
            int smap = _map * 8192; // 1 RPG = 2^13
            int a2 = 0, anz = 0;
            while (a2 < 0x1400)
            {
                // High bits 01 mark a free page; any other value breaks the run and restarts it. A
                // Size of zero or less never completes and ends in 0x0101.
                if ((Element.ReadESRAM(smap + a2 + 1) & 0xC0) == 0x40)
                {
                    if (RPG_Start == -1)
                    {
                        RPG_Start = a2;
                    }
                    anz++;
                    a2 += 2; // next RPiG
                    if (anz == Size)
                    {
                        break;
                    }
                }
                else
                {
                    RPG_Start = -1;
                    anz = 0;
                    a2 += 2; // next RPiG
                }
            }
            if (a2 >= 0x1400)
            {
                Error_text = "ExtMem: No free space (0x0101)";
                return -1;
            }

            //
            // write map registration
            int user = kb & 0x1FFF | ((kb >> 13) & 0x07);
            for (int j = smap + RPG_Start; j < (smap + RPG_Start + (anz * 2)); j += 2)
            {
                Element.WriteESRAM(j, (byte)(user & 0xFF));
                Element.WriteESRAM(j+1, (byte)((user >> 8) & 0xFF));
            }
            // Map offset 20 gives page 10.
            RPG_Start = RPG_Start >> 1; // number of first RPG

            // write id-block
            int adr = s0 + kb;
            Element.WriteESRAM(adr++, (byte)(RPG_Start & 0xFF));
            Element.WriteESRAM(adr++, (byte)((RPG_Start >> 8) & 0xFF));
            Element.WriteESRAM(adr++, (byte)_gid);
            Element.WriteESRAM(adr++, 0x00);
            Element.WriteESRAM(adr++, (byte)(anz & 0xFF)); // anzahl RPG's
            Element.WriteESRAM(adr++, (byte)((anz >> 8) & 0xFF));

            Sign = Sign.Left(10);
            Sign += new string((char)0, 10 - Sign.Length); // Truncated, if longer than 10
 
            for (int j = 0; j < 10; j++)
            {
                // The cast keeps only the low 8 bits of each char.
                Element.WriteESRAM(adr++, (byte)Sign[j]);
            }

            Error_text = "";
            return user;
        }
    }
}
