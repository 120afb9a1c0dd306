using System;

namespace LordeNo
{
    /// <summary>
    /// Conversion settings of a .png/.jpg include and its converted data, cached by file date.
    /// </summary>
    public class ImageConvertor_def
    {
        public string File;
        public DateTime Date;
        public byte[] Data;
        public short Mode;
        public bool DarkerFirst, CompressData;
    }
}
