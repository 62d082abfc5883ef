// Stand-in for the phone app (not the app itself): answers the library's MTP-like protocol on
// 127.0.0.1, one PC at a time, from a real folder (PhoneFolder), as ../shared/phone-protocol.md says.
using BelsaNex.Common;
using BelsaNex.Mtp;
using BelsaNex.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Phone
{
    public class PhoneServer : IDisposable
    {
        public const uint MEMORY_STORAGE = 0x00010001;
        public const uint VIRTUAL_STORAGE = 0x00020001;
        const ushort OK = (ushort)MtpResponseCode.OK;
        const ushort INVALID_HANDLE = (ushort)MtpResponseCode.InvalidObjectHandle;
        const ushort INVALID_PARAMETER = (ushort)MtpResponseCode.InvalidParameter;
        const ushort SESSION_ALREADY_OPEN = (ushort)MtpResponseCode.SessionAlreadyOpen;
        const ushort TRANSACTION_CANCELLED = 0x201F;
        const int CHUNK = 64 * 1024;

        class Frame
        {
            public ushort Type;
            public MtpOperation Op;
            public byte[] Payload;
        }

        private readonly PhoneFolder mFolder;
        private readonly byte[] mEncrypt;
        private readonly byte[] mDecrypt;
        private readonly object mWriteLock = new object();
        private TcpListener mListener;
        private TcpClient mClient;
        private Stream mStream;
        private volatile bool mCancel;
        private bool mSessionOpen;
        private uint mSession;
        private string mPending;

        public int Port { get; private set; }

        /// <summary>
        /// encrypt and decrypt are the PC's keys (16 bytes key, 16 bytes IV); null for a plain link.
        /// </summary>
        public PhoneServer(string folder, byte[] encrypt, byte[] decrypt)
        {
            mFolder = new PhoneFolder(folder);
            mEncrypt = encrypt;
            mDecrypt = decrypt;
        }

        public void Start(int port)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Stop();
            lock (mWriteLock)
            {
                if (mClient != null)
                {
                    mClient.Close();
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = mListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Serve(client);
            }
        }

        private void Serve(TcpClient client)
        {
            BlockingCollection<Frame> queue = new BlockingCollection<Frame>();
            lock (mWriteLock)
            {
                mClient = client;
                mStream = client.GetStream();
            }
            mSessionOpen = false;
            mPending = null;
            mFolder.Scan();
            new Thread(() => ReadLoop(queue)) { IsBackground = true }.Start();
            new Thread(() => WatchLoop(queue)) { IsBackground = true }.Start();
            try
            {
                foreach (Frame f in queue.GetConsumingEnumerable())
                {
                    if (f.Type == (ushort)MtpContatinerType.COMMAND)
                    {
                        mCancel = false;
                        Handle(f.Op, queue);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("phone: link ended: " + e.Message);
            }
            finally
            {
                client.Close();
                queue.CompleteAdding();
            }
        }

        private void ReadLoop(BlockingCollection<Frame> queue)
        {
            try
            {
                Frame f;
                while ((f = ReadFrame()) != null)
                {
                    if (f.Type == (ushort)MtpContatinerType.EVENT)
                    {
                        mCancel = mCancel || f.Op.Code == (ushort)MtpEventCode.CANCELTRANSACTION;
                    }
                    else
                    {
                        queue.Add(f);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                queue.CompleteAdding();
            }
        }

        /// <summary>
        /// Announces, with event 0x4002, each file that appears in the folder while the PC is linked.
        /// </summary>
        private void WatchLoop(BlockingCollection<Frame> queue)
        {
            try
            {
                while (!queue.IsAddingCompleted)
                {
                    Thread.Sleep(300);
                    foreach (string path in mFolder.Scan())
                    {
                        MtpEvent e = new MtpEvent();
                        e.Code = (ushort)MtpEventCode.OBJECTADDED;
                        e.SessionID = mSession;
                        e.TransactionID = MEMORY_STORAGE;
                        e.Parameters[0] = mFolder.HandleOf(path);
                        e.Parameters[1] = mFolder.ParentOf(path);
                        e.Parameters[2] = PhoneFolder.CategoryOf(path);
                        Write(MtpCdec.EncodeEvent(e), null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private byte[] ReadExact(int count)
        {
            byte[] bs = new byte[count];
            int off = 0;
            while (off < count)
            {
                int n = mStream.Read(bs, off, count - off);
                if (n <= 0)
                {
                    return null;
                }
                off += n;
            }
            return bs;
        }

        private Frame ReadFrame()
        {
            byte[] head = ReadExact(MtpContainerHeader.PACKET_LEN);
            if (head == null)
            {
                return null;
            }
            MtpContainerHeader h = MtpCdec.DecodeContainerHeader(head, 0, head.Length);
            byte[] body = ReadExact((int)h.Length - MtpContainerHeader.PACKET_LEN);
            if (body == null)
            {
                return null;
            }
            Frame f = new Frame();
            f.Type = h.Type;
            if (h.Type == (ushort)MtpContatinerType.DATA)
            {
                f.Payload = body.Skip(MtpHeader.HEADER_LEN).ToArray();
                if (mEncrypt != null && f.Payload.Length > 0)
                {
                    f.Payload = MtpSecurity.AESDecrypt(f.Payload, 0, f.Payload.Length, mEncrypt.Take(16).ToArray(), mEncrypt.Skip(16).ToArray());
                }
            }
            else if (h.Type == (ushort)MtpContatinerType.EVENT)
            {
                MtpEvent e = MtpCdec.DecodeEvent(body, 0, body.Length);
                f.Op = new MtpOperation();
                f.Op.Code = e.Code;
            }
            else
            {
                f.Op = MtpCdec.DecodeOperation(body, 0, body.Length);
            }
            return f;
        }

        private void Write(byte[] head, byte[] payload)
        {
            lock (mWriteLock)
            {
                mStream.Write(head, 0, head.Length);
                if (payload != null)
                {
                    mStream.Write(payload, 0, payload.Length);
                }
                mStream.Flush();
            }
        }

        private void SendData(MtpOperation o, byte[] payload)
        {
            if (mDecrypt != null && payload.Length > 0)
            {
                payload = MtpSecurity.AESEncrypt(payload, 0, payload.Length, mDecrypt.Take(16).ToArray(), mDecrypt.Skip(16).ToArray());
            }
            Write(MtpCdec.EncodeDataHeader((uint)payload.Length, o), payload);
        }

        private void Respond(MtpOperation o, ushort code, params uint[] ps)
        {
            MtpResponse r = new MtpResponse();
            r.Code = code;
            r.SessionID = mSession;
            r.TransactionID = o.TransactionID;
            Array.Copy(ps, r.Parameters, ps.Length);
            Write(MtpCdec.EncodeResponse(r), null);
        }

        private void Handle(MtpOperation o, BlockingCollection<Frame> queue)
        {
            uint[] p = o.Parameters;
            List<uint> children;
            string path;
            switch (o.Code)
            {
                case (ushort)MtpOperationCode.OPENSESSION:
                    if (mSessionOpen)
                    {
                        Respond(o, SESSION_ALREADY_OPEN, mSession);
                        return;
                    }
                    mSession = p[0];
                    mSessionOpen = true;
                    Respond(o, OK);
                    return;
                case (ushort)MtpOperationCode.CLOSESESSION:
                    mSessionOpen = false;
                    Respond(o, OK);
                    return;
                case (ushort)MtpOperationCode.GETSTORAGEIDS:
                    SendData(o, new PhoneWriter().U32(2).U32(MEMORY_STORAGE).U32(VIRTUAL_STORAGE).ToArray());
                    Respond(o, OK);
                    return;
                case (ushort)MtpOperationCode.GETSTORAGEINFO:
                    if (p[0] != MEMORY_STORAGE && p[0] != VIRTUAL_STORAGE)
                    {
                        Respond(o, INVALID_PARAMETER);
                        return;
                    }
                    SendData(o, StorageInfo(p[0] == VIRTUAL_STORAGE));
                    Respond(o, OK);
                    return;
                case (ushort)MtpOperationCode.GETNUMOBJECTS:
                case (ushort)MtpOperationCode.GETOBJECTHANDLES:
                    children = (p[0] == MEMORY_STORAGE || p[0] == VIRTUAL_STORAGE) ? mFolder.Children(p[0] == VIRTUAL_STORAGE, p[2]) : null;
                    if (children == null)
                    {
                        Respond(o, INVALID_HANDLE);
                        return;
                    }
                    if (o.Code == (ushort)MtpOperationCode.GETNUMOBJECTS)
                    {
                        Respond(o, OK, (uint)children.Count);
                        return;
                    }
                    PhoneWriter w = new PhoneWriter().U32((uint)children.Count);
                    children.ForEach(c => w.U32(c));
                    SendData(o, w.ToArray());
                    Respond(o, OK);
                    return;
                case (ushort)MtpOperationCode.GETOBJECT:
                    SendObjectTo(o);
                    return;
                case (ushort)MtpOperationCode.GETTHUMB:
                    path = mFolder.PathOf(p[0]);
                    if (path == null || !File.Exists(path))
                    {
                        Respond(o, INVALID_HANDLE);
                        return;
                    }
                    bool bImage = PhoneFolder.CategoryOf(path) == PhoneFolder.CATEGORIES[0];
                    SendData(o, new PhoneWriter().Bytes(bImage ? File.ReadAllBytes(path) : new byte[0]).ToArray());
                    Respond(o, OK);
                    return;
                case (ushort)MtpOperationCode.DELETEOBJECT:
                    path = mFolder.PathOf(p[0]);
                    if (path == null)
                    {
                        Respond(o, INVALID_HANDLE);
                        return;
                    }
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    else
                    {
                        File.Delete(path);
                    }
                    mFolder.Forget(path);
                    Respond(o, OK);
                    return;
                case (ushort)MtpOperationCode.SENDOBJECT:
                    ReceiveObject(o, queue);
                    return;
                case (ushort)MtpOperationCode.GETOBJECTPROPLIST:
                    path = mFolder.PathOf(p[0]);
                    if (path == null)
                    {
                        Respond(o, INVALID_HANDLE);
                        return;
                    }
                    SendData(o, Properties(p[0], path));
                    Respond(o, OK);
                    return;
                case (ushort)MtpOperationCode.SENDOBJECTPROPLIST:
                    ReceivePropList(o, queue);
                    return;
                default:
                    Respond(o, INVALID_PARAMETER);
                    return;
            }
        }

        private byte[] StorageInfo(bool bVirtual)
        {
            ulong total = 0;
            ulong free = 0;
            if (!bVirtual)
            {
                DriveInfo drive = DriveInfo.GetDrives()
                    .Where(d => d.IsReady && mFolder.Root.StartsWith(d.RootDirectory.FullName))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length).First();
                total = (ulong)drive.TotalSize;
                free = (ulong)drive.AvailableFreeSpace;
            }
            return new PhoneWriter().U16((ushort)(bVirtual ? MtpStorageType.VIRTUAL : MtpStorageType.PRIMARY_FIXED)).U16(2).U16(0).U64(total).U64(free).U32(0xFFFFFFFF)
                .Str(bVirtual ? "Categories" : "Phone memory").Str(bVirtual ? "categories" : "memory").ToArray();
        }

        private byte[] Properties(uint handle, string path)
        {
            PhoneWriter w = new PhoneWriter();
            bool bFolder = Directory.Exists(path);
            w.U32(bFolder ? 8u : 7u);
            w.Prop(handle, 0xDC01, (ushort)MtpDataType.UINT32).U32(MEMORY_STORAGE);
            w.Prop(handle, 0xDC02, (ushort)MtpDataType.UINT16).U16((ushort)(bFolder ? MtpObjectFormat.ASSOCIATION : 0x3000));
            w.Prop(handle, 0xDC04, (ushort)MtpDataType.UINT64).U64(bFolder ? 0 : (ulong)new FileInfo(path).Length);
            w.Prop(handle, 0xDC07, (ushort)MtpDataType.STR).Str(Path.GetFileName(path));
            w.Prop(handle, 0xDC0B, (ushort)MtpDataType.UINT32).U32(mFolder.ParentOf(path));
            w.Prop(handle, 0xDC09, (ushort)MtpDataType.STR).Str(File.GetLastWriteTime(path).ToString(PrimitiveTypeCdec.FORMAT_DATETIME));
            if (bFolder)
            {
                w.Prop(handle, 0xE001, (ushort)MtpDataType.UINT32).U32((uint)Directory.GetFiles(path, "*", SearchOption.AllDirectories).Length);
                w.Prop(handle, 0xE004, (ushort)MtpDataType.UINT32).U32((uint)Directory.GetFileSystemEntries(path).Length);
            }
            else
            {
                w.Prop(handle, 0xE003, (ushort)MtpDataType.STR).Str(FileTool.GetMimeTypeByName(Path.GetFileName(path)));
            }
            return w.ToArray();
        }

        private void SendObjectTo(MtpOperation o)
        {
            string path = mFolder.PathOf(o.Parameters[0]);
            if (path == null || !File.Exists(path))
            {
                Respond(o, INVALID_HANDLE);
                return;
            }
            bool bCanceled = false;
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] buf = new byte[CHUNK];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (mCancel)
                    {
                        bCanceled = true;
                        break;
                    }
                    SendData(o, buf.Take(n).ToArray());
                }
            }
            SendData(o, new byte[0]);
            Respond(o, bCanceled ? TRANSACTION_CANCELLED : OK);
        }

        /// <summary>
        /// The PC sends a name and either a MIME type (a file) or format 0x3001 (a folder); the phone
        /// puts it in the inbox whatever parent is asked for.
        /// </summary>
        private void ReceivePropList(MtpOperation o, BlockingCollection<Frame> queue)
        {
            byte[] bs = queue.Take().Payload;
            string name = null;
            bool bFolder = false;
            int off = 0;
            int used;
            uint count = PrimitiveTypeCdec.DecodeUInt32(bs, off, out used);
            off += used;
            for (uint i = 0; i < count; i++)
            {
                off += 4;
                ushort code = PrimitiveTypeCdec.DecodeUInt16(bs, off, out used);
                off += used;
                ushort type = PrimitiveTypeCdec.DecodeUInt16(bs, off, out used);
                off += used;
                if (type == (ushort)MtpDataType.STR)
                {
                    string s = PrimitiveTypeCdec.DecodeString(bs, off, out used);
                    off += used;
                    name = code == 0xDC44 ? s : name;
                }
                else
                {
                    bFolder = bFolder || (code == 0xDC02 && PrimitiveTypeCdec.DecodeUInt16(bs, off, out used) == MtpObjectFormat.ASSOCIATION);
                    off += 2;
                }
            }
            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name))
            {
                Respond(o, INVALID_PARAMETER);
                return;
            }
            string path = Path.Combine(mFolder.Inbox, name);
            uint handle = mFolder.HandleOf(path);
            if (bFolder)
            {
                Directory.CreateDirectory(path);
                mPending = null;
            }
            else
            {
                mPending = path;
            }
            Respond(o, OK, MEMORY_STORAGE, mFolder.HandleOf(mFolder.Inbox), handle, PhoneFolder.CategoryOf(path));
        }

        private void ReceiveObject(MtpOperation o, BlockingCollection<Frame> queue)
        {
            string path = mPending;
            mPending = null;
            FileStream fs = path != null ? File.Create(path) : null;
            try
            {
                byte[] payload;
                while ((payload = queue.Take().Payload).Length > 0)
                {
                    if (fs != null && !mCancel)
                    {
                        fs.Write(payload, 0, payload.Length);
                    }
                }
            }
            finally
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
            }
            if (path == null || mCancel)
            {
                if (path != null)
                {
                    File.Delete(path);
                    mFolder.Forget(path);
                }
                Respond(o, path == null ? INVALID_PARAMETER : TRANSACTION_CANCELLED);
                return;
            }
            Respond(o, OK);
        }
    }

    /// <summary>
    /// Builds what the phone sends: big-endian numbers, strings with little-endian units.
    /// </summary>
    class PhoneWriter
    {
        private readonly MemoryStream mMemory = new MemoryStream();

        private PhoneWriter Put(byte[] bs, int length)
        {
            mMemory.Write(bs, 0, length);
            return this;
        }

        public PhoneWriter U16(ushort v)
        {
            byte[] bs = new byte[2];
            int off = 0;
            PrimitiveTypeCdec.EncodeUInt16(v, bs, ref off);
            return Put(bs, off);
        }

        public PhoneWriter U32(uint v)
        {
            byte[] bs = new byte[4];
            int off = 0;
            PrimitiveTypeCdec.EncodeUInt32(v, bs, ref off);
            return Put(bs, off);
        }

        public PhoneWriter U64(ulong v)
        {
            byte[] bs = new byte[8];
            int off = 0;
            PrimitiveTypeCdec.EncodeUInt64(v, bs, ref off);
            return Put(bs, off);
        }

        public PhoneWriter Str(string s)
        {
            byte[] bs = PrimitiveTypeCdec.EncodeString(s);
            return Put(bs, bs.Length);
        }

        public PhoneWriter Bytes(byte[] v)
        {
            return U32((uint)v.Length).Put(v, v.Length);
        }

        public PhoneWriter Prop(uint handle, ushort code, ushort type)
        {
            return U32(handle).U16(code).U16(type);
        }

        public byte[] ToArray()
        {
            return mMemory.ToArray();
        }
    }
}
