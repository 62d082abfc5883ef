/*
 * Holds a session ID and an open or closed flag that Open and Close set.
 */
using System;
using BelsaNex.Common;
using System.Net.Sockets;

namespace BelsaNex.Mtp
{
    class MtpSession
    {
        private const int MAX_RANDOM_RANGE = 10000000;
        public bool Opened { get; private set; }
        public uint SessionID { get; set; }
        public static uint GenerateSessionID()
        {
            // Next(10000000) returns 0 to 9,999,999, so the cast to uint never overflows; each
            // call creates a new Random.
            return (uint)(new Random().Next(MAX_RANDOM_RANGE));
        }
        public void Open()
        {
            Opened = true;
        }
        public void Close()
        {
            Opened = false;
        }
    }
}
