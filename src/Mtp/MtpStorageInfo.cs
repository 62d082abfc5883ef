/*
 * Plain field holder describing one storage, which GetStorageInfo returns when the device answers
 * OK.
 */
using System;

namespace BelsaNex.Mtp
{
    public class MtpStorageInfo
    {
        public UInt16 StorageType;
        public UInt16 FileSystemType;
        public UInt16 AccessCapability;
        public UInt64 MaxCapability;
        public UInt64 FreeSpaceInBytes;
        public UInt32 FreeSpaceInObjects;
        public string StorageDescription;
        public string VolumeIdentifier;
    }
}
