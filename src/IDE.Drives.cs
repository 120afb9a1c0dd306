using System;
using System.IO;
using System.Text;

namespace LordeNo
{
    partial class IDE
    {
        #region vymena disku - insert/remove HDD (HDF) a SD (image)
        /// <summary>Vlozi HDF obraz (hlavicka RS-IDE) jako CF/HDD Master nebo Slave.</summary>
        public static void InsertHDD(string Path, bool Master)
        {
            ErrorMessage = "";
            Remove_HDD(Master);
            Stream S = OpenImage(Path, out bool ReadOnly);
            if (S == null)
                return;
            // HDF header: "RS-IDE", 0x1A, version, flags, data offset (word at 9); IDENTIFY block at 0x16.
            byte[] H = new byte[0x16 + 14];
            S.Read(H, 0, H.Length);
            if (Encoding.ASCII.GetString(H, 0, 6) != "RS-IDE" || H[6] != 0x1A)
            {
                S.Close();
                ErrorMessage = "Not an HDF image";
                return;
            }
            HDD_def D = new HDD_def();
            D.HDF = S;
            D.WriteProtected = ReadOnly;
            D.StartData = H[9] | (H[10] << 8);
            D.DeviceIdent = 0x16;
            // Geometry from the IDENTIFY words 3 (heads) and 6 (sectors per track).
            D.SpT_Heads = H[0x16 + 6] | (H[0x16 + 7] << 8);
            D.MaxSectors = H[0x16 + 12] | (H[0x16 + 13] << 8);
            if (D.SpT_Heads == 0 || D.MaxSectors == 0)
            {
                D.SpT_Heads = 16;
                D.MaxSectors = 63;
            }
            Disk[Master ? 0 : 1] = D;
        }

        public static void Remove_HDD(bool Master)
        {
            int i = Master ? 0 : 1;
            if (Disk[i] != null)
                Disk[i].HDF.Close();
            Disk[i] = null;
        }

        /// <summary>Vlozi obraz SD karty (surovy obraz, blok 0 = zacatek souboru). Hodnota se prefixem slozky vlozi slozkovou kartu.</summary>
        public static bool InsertSD(string Path, bool Master)
        {
            // MB03.InsertDefaultDisks passes the settings values here, folder cards included.
            string Folder = SDSettingFolder(Path);
            if (Folder != null)
                return InsertSDFolder(Folder, Master);
            ErrorMessage = "";
            InfoMessage = "";
            Remove_SD(Master);
            Stream S = OpenImage(Path, out bool ReadOnly);
            if (S == null)
                return false;
            SD_def C = new SD_def();
            C.HDF = S;
            C.WriteProtected = ReadOnly;
            SD[Master ? 0 : 1] = C;
            return true;
        }

        static Stream OpenImage(string Path, out bool ReadOnly)
        {
            ReadOnly = false;
            if (!File.Exists(Path))
            {
                ErrorMessage = "File not exists";
                return null;
            }
            try
            {
                ReadOnly = (File.GetAttributes(Path) & FileAttributes.ReadOnly) != 0;
                return new FileStream(Path, FileMode.Open, ReadOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return null;
            }
        }
        #endregion
    }
}
