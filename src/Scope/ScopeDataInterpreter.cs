/*
 * Parses a scope capture byte buffer into channel descriptors, trigger settings, user data entries
 * and per-channel sample arrays. Multi-byte values are read most significant byte first, whatever
 * the host's byte order. The overload that takes the configured channel count sets how many
 * channels are read and how many points each gets out of a shared budget of 4000. The public
 * overload keeps the count from an earlier call; with no earlier call it reads no channels and no
 * samples. Results are exposed through the properties, and DataValid reports whether the last
 * parse finished.
 */
using System;
using System.Collections.Generic;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Scope
{
    internal class ScopeDataInterpreter
    {
        /// <summary>
        /// Shared by all channels: PointsPerChannel is 4000 divided by the configured count, so 4
        /// channels give 1000 points each and 3 give 1333, because integer division drops the
        /// remainder.
        /// </summary>
        private const int TotalNumberOfPoints = 4000;
        private byte[] scopeData;
        private bool dataValid;
        /// <summary>
        /// Read cursor into scopeData, advanced past each field that Interprete reads.
        /// </summary>
        private int index;
        /// <summary>
        /// Channel count read from the first byte; the parse loops use NumberOfChannelsConfigured
        /// instead.
        /// </summary>
        private ushort numberOfChannels;
        private ushort numberOfPoints;
        private ushort numberOfUserData;
        /// <summary>
        /// Holds a 16-bit word read after the user data; no property exposes it.
        /// </summary>
        private UInt32 powerElapsedTime;
        private List<Channel> channels;
        private Trigger trigger;
        private List<UserData> userDatas;

        /// <summary>
        /// Set only by the two-argument Interprete; it decides how many Channel entries are built
        /// and how many samples each point row holds.
        /// </summary>
        private int NumberOfChannelsConfigured { get; set; }

        private int PointsPerChannel { get; set; }

        public UInt16 NumberOfChannels
        {
            get { return this.numberOfChannels; }
        }

        public byte[] ScopeFile
        {
            get { return this.scopeData; }
            set { this.scopeData = value; }
        }

        public bool DataValid
        {
            get { return this.dataValid; }
        }

        public UInt16 NumberOfPoints
        {
            get { return this.numberOfPoints; }
        }

        public UInt16 NumberOfUserData
        {
            get { return this.numberOfUserData; }
        }

        public List<Channel> Channels
        {
            get { return this.channels; }
        }

        public Trigger Trigger
        {
            get { return this.trigger; }
        }

        public List<UserData> UserDatas
        {
            get { return this.userDatas; }
        }


        #region Class constructors
        ATV71ScopeUtils myUtils = new ATV71ScopeUtils();
        public ScopeDataInterpreter()
        {
            this.dataValid = false;
            this.index = 0;
            this.numberOfChannels = 0;
            this.numberOfPoints = 0;
            this.numberOfUserData = 0;
            this.channels = new List<Channel>();
            this.trigger = new Trigger();
            this.userDatas = new List<UserData>();


        }
        #endregion

        #region class public methods

        public bool Interprete(byte[] byteArray)
        {
            this.ScopeFile = byteArray;
            return this.Interprete();
        }

        /// <summary>
        /// A count of zero throws DivideByZeroException here, outside the try in Interprete, so the
        /// exception reaches the caller.
        /// </summary>
        internal bool Interprete(byte[] bytearray, int numberOfChannelsConfigured)
        {
            this.ScopeFile = bytearray;
            this.NumberOfChannelsConfigured = numberOfChannelsConfigured;
            PointsPerChannel = TotalNumberOfPoints / NumberOfChannelsConfigured;

            return this.Interprete();
        }

        /// <summary>
        /// Signed big-endian 16-bit read: the bytes 0xFF 0xFE give -2, which is then widened to
        /// int.
        /// </summary>
        private int ReadWordForData(byte[] bytearray, int index)
        {
            byte[] data_reverse = new byte[2];
            Array.Copy(bytearray, index, data_reverse, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data_reverse, 0, 2);
            }
            return BitConverter.ToInt16(data_reverse, 0);

        }

        /// <summary>
        /// Reads four bytes, most significant first: 00 00 01 00 gives 256.
        /// </summary>
        private uint ReadDoubleWord(byte[] bytearray, int index)
        {
            byte[] data_reverse = new byte[4];
            Array.Copy(bytearray, index, data_reverse, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data_reverse, 0, 4);
            }
            return BitConverter.ToUInt32(data_reverse, 0);
        }

        /// <summary>
        /// Returns the byte after index, which is the low byte of a big-endian word starting at
        /// index.
        /// </summary>
        private UInt16 ReadByteForUserData(byte[] ScopeFile, int index)
        {
            return ScopeFile[index + 1];
        }

        /// <summary>
        /// read two bytes representing an uint16 value from a byte array
        /// </summary>
        /// <param name="byteArray">byte array</param>
        /// <returns>uint16 value</returns>
        private UInt16 ReadWord(byte[] byteArray, int index)
        {
            // The two bytes are reversed on little-endian hosts so the first byte becomes the high
            // byte: 0x01 0x02 gives 258.
            byte[] data_reverse = new byte[2];
            Array.Copy(byteArray, index, data_reverse, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data_reverse, 0, 2);
            }
            return BitConverter.ToUInt16(data_reverse, 0);

        }

        private UInt16 ReadByte(byte[] ScopeFile, int index)
        {
            return ScopeFile[index];
        }

        /// <summary>
        /// Resets all results first, creating new lists and a new Trigger, so lists taken from an
        /// earlier call keep their old contents. A null buffer returns false without parsing. Any
        /// exception while reading, such as reading past the end of the buffer, is caught and
        /// yields false, and whatever was parsed before it stays in place.
        /// </summary>
        private bool Interprete()
        {
            this.dataValid = false;
            this.index = 0;
            this.numberOfChannels = 0;
            this.numberOfPoints = 0;
            this.numberOfUserData = 0;
            this.channels = new List<Channel>();
            this.trigger = new Trigger();
            this.userDatas = new List<UserData>();

            if (this.scopeData == null)
            {
                return false;
            }

            try
            {
                // data structure firt byte : number of channels in file.

                this.index = 0;
                // The point-count word at offset 1 is read without moving the cursor; the +2 at
                // the start of each channel pass skips it for the first channel and skips the
                // previous physical address for later channels.
                this.numberOfChannels = this.ReadByte(ScopeFile, this.index); this.index += 1;

                //next byte : number of points by channels in file
                this.numberOfPoints = this.ReadWord(ScopeFile, this.index);


                //channels datas
                for (int i = 0; i < this.NumberOfChannelsConfigured; ++i)
                {
                    // Channel k has its logical address at offset 3+4k and its physical address at
                    // 5+4k; with 2 channels the last physical word is at offset 9, and skipping it
                    // puts the trigger at offset 11.
                    Channel myChannel = new Channel();
                    myChannel.Points = new Int32[PointsPerChannel];
                    this.index += 2;
                    myChannel.LogicalAddress = this.ReadWord(ScopeFile, this.index); this.index += 2;
                    myChannel.PhysicalAddress = this.ReadWord(ScopeFile, this.index);
                    channels.Insert(i, myChannel);
                }

                //Trigger datas
                this.index += 2;
                // The trigger block is 19 bytes: logical and physical words, a 4-byte sampling
                // time, two masks, two values, a one-byte operation and a delay word cast to a
                // signed 16-bit value.
                this.trigger.TriggerLogical = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                this.trigger.TriggerPhysical = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                this.trigger.SamplingTime = this.ReadDoubleWord(this.ScopeFile, this.index); this.index += 4;
                this.trigger.TriggerMask1 = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                this.trigger.TriggerMask2 = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                this.trigger.TriggerValue1 = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                this.trigger.TriggerValue2 = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                this.trigger.TriggerOperation = this.ReadByte(this.ScopeFile, this.index); this.index += 1;
                this.trigger.TriggerDelay = (Int16)this.ReadWord(this.ScopeFile, this.index); this.index += 2;

                //user datas
                numberOfUserData = this.ReadByteForUserData(this.ScopeFile, this.index);
                this.index += 1;
                // Each user data entry is three words, 6 bytes, read from the cursor onward.
                for (int i = 0; i < this.numberOfUserData; ++i)
                {
                    UserData myUserData = new UserData();
                    myUserData.LogicalAddress = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                    myUserData.PhysicalAddress = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                    myUserData.ParameterValue = this.ReadWord(this.ScopeFile, this.index); this.index += 2;
                    userDatas.Insert(i, myUserData);
                }


                //power elapsed
                this.index += 8;
                // Eight bytes are skipped before this word, and only 16 bits are read into the
                // 32-bit field.
                this.powerElapsedTime = ReadWord(this.ScopeFile, this.index); this.index += 2;

                //points
                for (int i = 0; i < PointsPerChannel; ++i)
                {
                    // Samples are interleaved by point, 2 bytes each: all configured channels for
                    // point 0, then all for point 1, and so on; with 2 channels the third sample
                    // word is channel 0's point 1.
                    for (int j = 0; j < this.NumberOfChannelsConfigured; j++)
                    {
                        Int32 point = 0;

                        point = this.ReadWordForData(this.ScopeFile, this.index);

                        this.channels[j].Points.SetValue(point, i);
                        this.index += 2;
                    }
                }

                // Set only after every sample has been read.
                this.dataValid = true;
            }
            catch (Exception)
            {

                this.dataValid = false;
            }

            return this.dataValid;
        }

        #endregion
    }
}
