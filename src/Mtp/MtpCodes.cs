/*
 * Numeric MTP codes that the library compares against: response codes, operation codes, and the
 * object format value that marks a folder.
 */
namespace BelsaNex.Mtp
{
    enum MtpResponseCode
    {
        OK = 0x2001,
        InvalidObjectHandle = 0x2009,
        InvalidParameter = 0x201D,
        SessionAlreadyOpen = 0x201E,
    }

    enum MtpOperationCode
    {
        OPENSESSION = 0x1002,
        CLOSESESSION = 0x1003,
        GETSTORAGEIDS = 0x1004,
        GETSTORAGEINFO = 0x1005,
        GETNUMOBJECTS = 0x1006,
        GETOBJECTHANDLES = 0x1007,
        GETOBJECT = 0x1009,
        GETTHUMB = 0x100A,
        DELETEOBJECT = 0x100B,
        SENDOBJECT = 0x100D,
        GETOBJECTPROPLIST = 0x9805,
        SENDOBJECTPROPLIST = 0x9808,
    }

    enum MtpFileType
    {
        /// <summary>
        /// This has the same value as MtpObjectFormat.ASSOCIATION; the const form compares with a
        /// ushort without a cast.
        /// </summary>
        FOLDER = 0x3001,
    }

    class MtpObjectFormat
    {
        public const ushort ASSOCIATION = 0x3001;
    }
}
