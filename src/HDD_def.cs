using System.IO;

namespace LordeNo
{
    /// <summary>One ATA/CF drive of the MB03 board: the image stream, the task-file registers and the sector buffer.</summary>
    class HDD_def
    {
        public Stream HDF;
        public long StartData;              //pozice dat v HDF (za hlavickou)
        public long DeviceIdent;            //absolutni pozice IDENTIFY bloku v HDF
        public int DRQ_pos = -1;
        public byte[] DRQbuff = new byte[0];
        public int Count;
        public bool WriteProtected;
        public byte Status;
        public byte Sector;
        public int Cylinder;
        public byte Head;
        public byte PortDriveHeads;
        public bool LBA_enable;
        public int MaxSectors;              //sektoru na stopu
        public int SpT_Heads;               //pocet hlav
    }
}
