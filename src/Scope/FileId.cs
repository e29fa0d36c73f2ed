using System;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Scope
{
    /// <summary>
    /// Every part is a byte, so each field stays within 0 to 255.
    /// </summary>
    public class FileId
    {
        /// Type : Byte ;  
        private byte id1;
        /// Type : Byte ; 
        private byte id2;
        /// Type : Byte ;  
        private byte id3;
        /// Type : Byte ;  
        private byte id4;

        public byte Id1
        {
            get { return id1; }
            set { id1 = value; }
        }
        public byte Id2
        {
            get { return id2; }
            set { id2 = value; }
        }
        public byte Id3
        {
            get { return id3; }
            set { id3 = value; }
        }
        public byte Id4
        {
            get { return id4; }
            set { id4 = value; }
        }

        /// <summary>
        /// fonction utilitaire, remplit l'objet à partir du tableau passé en paramètre.
        /// </summary>
        /// <param name="buffer">le tableau utilisé pour remplir l'objet.</param>
        /// <param name="startIndex">la position dans le tableau à partir de laquelle il faut commencer la lecture.</param>
        public void FromBuffer(byte[] buffer, uint startIndex)
        {
            // Reads four bytes at startIndex through startIndex + 3, first byte into Id1; a buffer
            // shorter than that throws IndexOutOfRangeException after earlier fields may already
            // be set.
            id1 = buffer[startIndex];
            id2 = buffer[startIndex + 1];
            id3 = buffer[startIndex + 2];
            id4 = buffer[startIndex + 3];
        }

        /// <summary>
        /// fonction utilitaire, remplit l'objet à partir du tableau passé en paramètre.
        /// </summary>
        /// <param name="buffer">le tableau utilisé pour remplir l'objet.</param>
        /// <param name="startIndex">la position dans le tableau à partir de laquelle il faut commencer la lecture.</param>
        public void FromBuffer(object[] buffer, uint startIndex)
        {
            // Each element must be a boxed byte; the unboxing cast throws InvalidCastException for
            // any other boxed type, even an int holding a small value.
            id1 = (byte)buffer[startIndex];
            id2 = (byte)buffer[startIndex + 1];
            id3 = (byte)buffer[startIndex + 2];
            id4 = (byte)buffer[startIndex + 3];
        }

        public void FromUInt(uint fileId)
        {
            // Id1 takes the top byte and Id4 the bottom, so the value reads big-endian: 0x0A0B0C0D
            // gives 10.11.12.13.
            Id1 = (byte)((fileId >> 24) & 0xFF);
            Id2 = (byte)((fileId >> 16) & 0xFF);
            Id3 = (byte)((fileId >> 8) & 0xFF);
            Id4 = (byte)(fileId & 0xFF);
        }
        public override string ToString()
        {
            return (id1 + "." + id2 + "." + id3 + "." + id4);
        }

    }
}
