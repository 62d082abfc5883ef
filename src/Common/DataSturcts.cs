/*
 * Plain data holders with public fields. DataProgress carries transfer counters, a buffer slice, a
 * cancel flag and an error code. ConnectionEventArgs carries a read-only ConnectionState, and
 * PhysicalFile pairs a path with a folder flag.
 */
using System;

namespace BelsaNex.Common
{
    #region
    class DataStructs
    {
    }
    #endregion
    public class DataProgress 
    {
        public UInt64 Count = 0;
        public UInt64 Transfered = 0;
        public byte[] Data = null;
        public int Offset = 0;
        public int Length = 0;
        public bool Cancled = false;
        public int ErrrCode = 0;
    }
 
    #region common data struct
    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionState State { get; private set; }
        public ConnectionEventArgs(ConnectionState s)
        {
            State = s;
        }
    }

    public class PhysicalFile
    {
        public string Path ;
        public bool IsFolder = false;
    }
    #endregion
}
