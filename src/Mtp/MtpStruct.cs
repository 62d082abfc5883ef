/*
 * Message and value types for the protocol. MtpContainerHeader and MtpHeader hold the fixed header
 * fields. MtpResponse, MtpEvent and MtpOperation extend MtpHeader with a fixed-size array of
 * UInt32 parameters. Each Print method formats its fields, showing the code as an enum name where
 * the cast yields one, and writes the text to Logger at debug level. BigInteger here is a thin
 * holder for raw bytes passed between the 128-bit codecs, not a numeric type. MtpProperty pairs an
 * object handle and property code with a data type code and a boxed value.
 */
using System;
using BelsaNex.Common;

namespace BelsaNex.Mtp
{
    #region
    class Structs
    {
    }
    /// <summary>
    /// Holds the byte array exactly as given. ToByteArray returns that same array, so a change made
    /// through either is seen by the other.
    /// </summary>
    class BigInteger
    {
        public byte[] Data { get; private set; }
        public BigInteger(byte[] d)
        {
            Data = d;
        }
        public byte[] ToByteArray()
        {
            return Data;
        }
    }

    /// <summary>
    /// Values for MtpContainerHeader.Type, which Print casts to this enum.
    /// </summary>
    enum MtpContatinerType
    {
        UNDEFINED = 0x00,
        COMMAND = 0x01,
        DATA = 0x02,
        RESPONSE = 0x03,
        EVENT = 0x04
    }
    class MtpContainerHeader
    {
        public const int PACKET_LEN = 6;
        public uint Length;
        public ushort Type;
        public void Print()
        {
            string s = "";
            try
            {
                // Casting a ushort to an enum does not check the value; an undefined code is
                // printed as its number by enum formatting.
                MtpContatinerType type = (MtpContatinerType)(this.Type);
                s = string.Format("MtpHeader: length={0}, Type={1}", this.Length, type);
            }
            catch (Exception e)
            {
                s = string.Format("MtpHeader: length={0}, Type={1}", this.Length, this.Type);
            }
            Logger.Instance.Debug("MtpHeader:Print", s);
        }
    }
    enum MtpDataType
    {
        UNDEFINED = 0x0000,
        INT8 = 0x0001,
        UINT8 = 0x0002,
        INT16 = 0x0003,
        UINT16 = 0x0004,
        INT32 = 0x0005,
        UINT32 = 0x0006,
        INT64 = 0x0007,
        UINT64 = 0x0008,
        INT128 = 0x0009,
        UINT128 = 0x000A,
        AINT8 = 0x4001,
        AUINT8 = 0x4002,
        AINT16 = 0x4003,
        AUINT16 = 0x4004,
        AINT32 = 0x4005,
        AUINT32 = 0x4006,
        AINT64 = 0x4007,
        AUINT64 = 0x4008,
        AINT128 = 0x4009,
        AUINT128 = 0x400A,
        STR = 0xFFFF
    }
    class MtpHeader
    {
        public const int HEADER_LEN = 10;
        public ushort Code;
        public uint SessionID;
        public uint TransactionID;

        public void DbgPrint()
        {
            string s = "";
            try
            {
                // Code is formatted through MtpOperationCode; a value that enum does not name is
                // printed as a number.
                MtpOperationCode code = (MtpOperationCode)(this.Code);
                s = string.Format("MtpDataHeader: Code={0}, SessionID={1}, TransactionID={2} \n",
                            code, this.SessionID, this.TransactionID);
            }
            catch (Exception e)
            {
                s = string.Format("MtpDataHeader: Code={0}, SessionID={1}, TransactionID={2} \n",
                            this.Code, this.SessionID, this.TransactionID);
            }
            Logger.Instance.Debug("MtpDataHeader:Print", s);
        }
    }

    class MtpResponse : MtpHeader
    {
        public const int PAYLOAD_LEN = 20;
        /// <summary>
        /// Always five slots, zeroed when created. Print logs all five whether or not a response
        /// uses them.
        /// </summary>
        public UInt32[] Parameters = new UInt32[5];
        public void Print()
        {
            string s = "";
            try
            {
                MtpResponseCode code = (MtpResponseCode)(this.Code);
                s = string.Format("MtpResponse: Code={0}, SessionID={1}, TransactionID={2} \n",
                            code, this.SessionID, this.TransactionID);
            }
            catch (Exception e)
            {
                s = string.Format("MtpResponse: Code={0}, SessionID={1}, TransactionID={2} \n",
                            this.Code, this.SessionID, this.TransactionID);
            }
            for (int i = 0; i < this.Parameters.Length; i++)
            {
                s += string.Format("Parameters[{0}]: {1} \n", i, this.Parameters[i]);
            }
            Logger.Instance.Debug("MtpResponse:Print", s);
        }
    }
    class MtpEvent : MtpHeader
    {
        public const int PAYLOAD_LEN = 12;
        /// <summary>
        /// Three slots, zeroed when created, and Print logs all three.
        /// </summary>
        public UInt32[] Parameters = new UInt32[3];

        public void Print()
        {
            string s = "";
            try
            {
                MtpEventCode code = (MtpEventCode)(this.Code);
                s = string.Format("MtpEvent: Code={0}, SessionID={1}, TransactionID={2} \n",
                            code, this.SessionID, this.TransactionID);
            }
            catch (Exception e)
            {
                s = string.Format("MtpEvent: Code={0}, SessionID={1}, TransactionID={2} \n",
                            this.Code, this.SessionID, this.TransactionID);
            }
            for (int i = 0; i < this.Parameters.Length; i++)
            {
                s += string.Format("Parameters[{0}]: {1} \n", i, this.Parameters[i]);
            }
            Logger.Instance.Debug("MtpEvent:Print", s);
        }
    }
    class MtpOperation : MtpHeader
    {
        public const int PAYLOAD_LEN = 20;
        /// <summary>
        /// Five slots, as in MtpResponse; slots left unset stay zero.
        /// </summary>
        public UInt32[] Parameters = new UInt32[5];

        public void Print()
        {
            string s = "";
            try
            {
                MtpOperationCode code = (MtpOperationCode)(this.Code);
                s = string.Format("MtpOperation: Code={0}, SessionID={1}, TransactionID={2} \n",
                            code, this.SessionID, this.TransactionID);
            }
            catch (Exception e)
            {
                s = string.Format("MtpOperation: Code={0}, SessionID={1}, TransactionID={2} \n",
                            this.Code, this.SessionID, this.TransactionID);
            }
            for (int i = 0; i < this.Parameters.Length; i++)
            {
                s += string.Format("Parameters[{0}]: {1} \n", i, this.Parameters[i]);
            }
            Logger.Instance.Debug("MtpOperation:Print", s);
        }
    }
    #endregion

    /// <summary>
    /// PropertyValue is typed object, so reading it back needs an unboxing cast to the exact type
    /// that was stored.
    /// </summary>
    class MtpProperty
    {
        public UInt32 ObjectHandle;
        public UInt16 ProperyCode;
        public UInt16 DataType;
        public object PropertyValue;
    }
}
