using System;
using System.IO;
using System.Text;

namespace LordeNo
{
    partial class IDE
    {
        #region vymena disku - insert/remove HDD (HDF) a SD (image)
        /// <summary>Vlozi HDF obraz (hlavicka RS-IDE) jako CF/HDD Master nebo Slave.</summary>
        public static bool InsertHDD(string Path, bool Master)
        {
            Remove_HDD(Master);
            Stream S = OpenImage(Path, out bool ReadOnly);
            if (S == null)
                return false;
            // HDF header: "RS-IDE", 0x1A, version, flags, data offset (word at 9); IDENTIFY block at 0x16.
            byte[] H = new byte[0x16 + 14];
            S.Read(H, 0, H.Length);
            if (Encoding.ASCII.GetString(H, 0, 6) != "RS-IDE" || H[6] != 0x1A)
            {
                S.Close();
                InsertFailed(Path, "Not an HDF image");
                return false;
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
            return true;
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
                InsertFailed(Path, "File not exists");
                return null;
            }
            try
            {
                ReadOnly = (File.GetAttributes(Path) & FileAttributes.ReadOnly) != 0;
                return new FileStream(Path, FileMode.Open, ReadOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read);
            }
            catch (Exception ex)
            {
                InsertFailed(Path, ex.Message);
                return null;
            }
        }

        /// <summary>Adds a failed insert's message to those the status line has not shown yet, so each card
        /// inserted in one round (CF, SD master, SD slave at start-up) that fails is reported.</summary>
        static void InsertFailed(string Path, string Message)
        {
            ErrorMessage += (ErrorMessage == "" ? "" : "; ") + System.IO.Path.GetFileName(Path) + ": " + Message;
        }
        #endregion
    }
}
