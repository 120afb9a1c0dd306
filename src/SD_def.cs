using System.IO;

namespace LordeNo
{
    /// <summary>One SPI SD card of the MB03 board: the image (or folder) stream and the command/response state.</summary>
    class SD_def
    {
        public Stream HDF;
        public long StartData;              //zaporna hodnota = karta bez dat
        public bool WriteProtected;
        public bool IsFolder;
        public byte[] CSD;                  //null = sablona IDE.CSD
        public int Command = -1;
        public int DRQ_pos = -1;
        public byte[] DRQbuff = new byte[0];
        public long LastReadedBlockAdress = -1;
    }
}
