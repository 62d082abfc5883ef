/*
 * Exposes device operations as synchronous methods on top of MtpCommunication and MtpSession. Each
 * operation method builds an MtpOperation with the current session ID and its parameters in fixed
 * slots. It sends the operation through Request, with a receiver for incoming data or a reader for
 * outgoing data. The response code becomes a bool, and response parameters are copied into out
 * values where needed. Open must connect first and OpenSession must set up the session, since each
 * request carries mSession.SessionID. Exceptions are logged and reported as false.
 */
using System;
using System.Threading.Tasks;
using BelsaNex.Common;
using System.Threading;

namespace BelsaNex.Mtp
{
    //remote object is a folder or a file
    internal class MtpDevice
    {
        /// <summary>
        /// Owns the connection; every request goes through its one-at-a-time Request.
        /// </summary>
        private MtpCommunication mCommunication;
        /// <summary>
        /// Holds the session ID that every operation after OpenSession carries, and whether the
        /// session is open.
        /// </summary>
        private MtpSession mSession;
        public MtpDevice(BelsaNex.Common.IFileChanged handler)
        {
            mCommunication = new MtpCommunication(handler);
            mSession = new MtpSession();
        }

        /// <summary>
        /// Only connects the transport; no session is opened here.
        /// </summary>
        public async Task<bool> Open(string hostname, string servicename,bool bEncrypt,CancellationToken token)
        {
            return await mCommunication.Connect(hostname, servicename, bEncrypt, token);
        }
        /// <summary>
        /// After call Disconnect, the instance of MtpDevice would be never utilized by app.
        /// </summary>
        public void DisConnect()
        {
            // Local session state is closed without sending CLOSESESSION to the device, and then
            // the connection is torn down.
            mSession.Close();
            mCommunication.Disconnect();
        }
        
        public void GetDeviceInfo()
        {
        }

        public void Register(EventHandler<BelsaNex.Common.ConnectionEventArgs> handler)
        {
            mCommunication.Register(handler);
        }
        public void UnRegister(EventHandler<BelsaNex.Common.ConnectionEventArgs> handler)
        {
            mCommunication.UnRegister(handler);
        }
        /// <summary>
        /// The handles arrive through array, which decodes the data phase; any response other than
        /// OK gives false.
        /// </summary>
        public bool GetStorageIDs(MtpUIntArray array, CancellationToken token)
        {
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.GETSTORAGEIDS;
                o.SessionID = mSession.SessionID;
                if (mCommunication.Request(o, array, null, token).Code == (uint)MtpResponseCode.OK)
                {
                    return true;
                }                
                return false;
            }
            catch ( Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetObjectPropertyList", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// storage is assigned up front so the out value is always defined, and it is replaced by
        /// the decoded dataset only on OK. InvalidParameter and InvalidObjectHandle are logged,
        /// while every other non-OK code returns false without a log entry.
        /// </summary>
        public bool GetStorageInfo(uint id, CancellationToken token,out MtpStorageInfo storage)
        {
            storage = new MtpStorageInfo();
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.GETSTORAGEINFO;
                o.SessionID = mSession.SessionID;
                o.Parameters[0] = id;
                MtpDataSetReceiver<MtpStorageInfo> rec = new MtpDataSetReceiver<MtpStorageInfo>();
                MtpResponse resp = mCommunication.Request(o, rec, null, token);
                if (resp.Code == (uint)MtpResponseCode.OK)
                {
                    storage = rec.Object;
                    return true;
                }
                else if (resp.Code == (uint)MtpResponseCode.InvalidParameter || resp.Code == (uint)MtpResponseCode.InvalidObjectHandle)
                {
                    Logger.Instance.Error("MtpDevice:GetStorageInfo", id.ToString() + " error");
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetObjectPropertyList", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The handle goes in parameter slot 0 and the group code in slot 3; the other slots keep
        /// whatever MtpOperation sets up. The decoded list replaces propList's contents through its
        /// OnDataReceived.
        /// </summary>
        public bool GetObjectPropertyList(uint objHandle,uint groupCode, MtpPropertyList propList, CancellationToken token)
        {
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.GETOBJECTPROPLIST;
                o.SessionID = mSession.SessionID;
                o.Parameters[0] = objHandle;
                o.Parameters[3] = groupCode;
                MtpResponse resp = mCommunication.Request(o, propList, null, token);
                if (resp.Code == (uint)MtpResponseCode.OK)
                {
                    return true;
                }
                else if (resp.Code == (uint)MtpResponseCode.InvalidParameter || resp.Code == (uint)MtpResponseCode.InvalidObjectHandle)
                {
                    Logger.Instance.Error("MtpDevice:GetObjectProperyList",objHandle.ToString() + " get property list error");
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetObjectPropertyList", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The storage ID goes in slot 0 and the parent handle in slot 2; slot 1 is left untouched.
        /// The matching handles land in objList.
        /// </summary>
        public bool GetObjectHandles(uint storageId, uint objHandle, MtpUIntArray objList, CancellationToken token)
        {
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.GETOBJECTHANDLES;
                o.SessionID = mSession.SessionID;
                o.Parameters[0] = storageId;
                o.Parameters[2] = objHandle;
                MtpResponse resp = mCommunication.Request(o, objList, null, token);
                if (resp.Code == (uint)MtpResponseCode.OK)
                {
                    return true;
                }
                else if (resp.Code == (uint)MtpResponseCode.InvalidParameter || resp.Code == (uint)MtpResponseCode.InvalidObjectHandle)
                {
                    Logger.Instance.Error("MtpDevice:GetObjectHandles", objHandle.ToString() + "  error");
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetObject", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// No receiver is passed, because the count comes back in the first response parameter
        /// rather than in a data phase. num stays 0 on any failure.
        /// </summary>
        public bool GetNumObjects(uint storageId,uint objHandle,CancellationToken token,out UInt32 num)
        {
            num = 0;
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.GETNUMOBJECTS;
                o.SessionID = mSession.SessionID;
                o.Parameters[0] = storageId;
                o.Parameters[2] = objHandle;
                MtpResponse resp = mCommunication.Request(o, null, null, token);
                if (resp.Code == (uint)MtpResponseCode.OK)
                {
                    num =resp.Parameters[0];
                    return true;
                }
                else if (resp.Code == (uint)MtpResponseCode.InvalidParameter || resp.Code == (uint)MtpResponseCode.InvalidObjectHandle)
                {
                    Logger.Instance.Error("MtpDevice:GetNumObjects", objHandle.ToString() + "  error");
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetNumObjects", ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// The thumbnail bytes are collected by array, which decodes them as a byte array once
        /// complete.
        /// </summary>
        public bool GetThumb(uint objHandle,MtpArray<byte> array, CancellationToken token)
        {
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.GETTHUMB;
                o.SessionID = mSession.SessionID;
                o.Parameters[0] = objHandle;
                MtpResponse resp = mCommunication.Request(o, array, null, token);
                if (resp.Code == (uint)MtpResponseCode.OK)
                {
                    return true;
                }
                else if (resp.Code == (uint)MtpResponseCode.InvalidParameter || resp.Code == (uint)MtpResponseCode.InvalidObjectHandle)
                {
                    Logger.Instance.Error("MtpDevice:GetThumb", objHandle.ToString() + "  error");
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetNumObjects", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The object's content is streamed into the caller's receiver; the result only tells
        /// whether the device answered OK.
        /// </summary>
        public bool GetObject(uint objHandle,IDataReceiver receiver, CancellationToken token)
        {
            try
            {
                MtpOperation cmd = new MtpOperation();
                cmd.Code = (ushort)MtpOperationCode.GETOBJECT;
                cmd.SessionID = mSession.SessionID;
                //navigation param
                cmd.Parameters[0] = objHandle;
                MtpResponse resp = mCommunication.Request(cmd, receiver, null, token);
                if (resp.Code == (uint)MtpResponseCode.OK)
                {
                    return true;
                }
                else if (resp.Code == (uint)MtpResponseCode.InvalidParameter || resp.Code == (uint)MtpResponseCode.InvalidObjectHandle)
                {
                    Logger.Instance.Error("MtpDevice:GetObject", objHandle.ToString() + "  error");
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetObject", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Announces an object before its content is sent. The property list is encoded up front
        /// and sent as the data phase through MtpDataReaderWrapper, and the size travels split
        /// across slots 3 and 4. On OK, response slots 0 to 3 give the storage, parent, new handle
        /// and category. Any other response code is returned in errCode. If an exception is thrown
        /// instead, errCode stays 0 and every out value keeps its zero default.
        /// </summary>
        public bool SendObjectPropList(uint storageid, uint parent, UInt64 size,
            MtpPropertyList list, CancellationToken token,
            out uint objHandle, out uint realStorageID, out uint  parentHandle, out uint  categoryID,out int errCode)
        {
            objHandle = 0;
            parentHandle = 0;
            categoryID = 0;
            realStorageID = 0;
            errCode = 0;
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.SENDOBJECTPROPLIST;
                o.SessionID = mSession.SessionID;
                
                o.Parameters[0] = storageid;
                o.Parameters[1] = parent;
                // The high 32 bits go in slot 3 and the low 32 bits in slot 4; for example, a size
                // of 4294967301 (0x100000005) gives 1 and 5.
                o.Parameters[3] = (UInt32)((size >> 32) & 0xFFFFFFFF);
                o.Parameters[4] = (UInt32)(size & 0xFFFFFFFF);

                MtpDataReaderWrapper reader = new MtpDataReaderWrapper(MtpCdec.EncodePropertyList(list.Properties));
                // No receiver is given, so the outcome comes only from the response code and
                // parameters.
                MtpResponse resp = mCommunication.Request(o, null, reader, token);
                if (resp.Code == (uint)MtpResponseCode.OK)
                {
                    categoryID = resp.Parameters[3];
                    objHandle = resp.Parameters[2];
                    parentHandle = resp.Parameters[1];
                    realStorageID = resp.Parameters[0];
                    return true;
                }
                else
                {
                    errCode = (int)resp.Code;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetObject", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Streams the reader's content as the data phase and reports whether the device answered
        /// OK.
        /// </summary>
        public bool SendObject(uint parent,IDataReader reader,CancellationToken token)
        {
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.SENDOBJECT;
                o.SessionID = mSession.SessionID;

                if (mCommunication.Request(o, null, reader, token).Code == (uint)MtpResponseCode.OK)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetObject", ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Returns true without contacting the device when a session is already open, whatever
        /// sessionid is passed. The requested ID is stored before the request and stays stored if
        /// the request fails. The ID travels in parameter slot 0 only, since the operation's own
        /// SessionID field is not set here.
        /// </summary>
        public bool OpenSession(uint sessionid,CancellationToken token)
        {
            try
            {
                if (mSession.Opened)
                {
                    return true;
                }
                mSession.SessionID = sessionid;
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.OPENSESSION;
                o.Parameters[0] = mSession.SessionID;
                MtpResponse resp = mCommunication.Request(o, null, null,token);
                if (resp.Code == (uint)MtpResponseCode.OK)
                {
                    mSession.Open();
                    return true;
                }
                //caution
                else if (resp.Code == (uint)MtpResponseCode.SessionAlreadyOpen)
                {
                    // On SessionAlreadyOpen, the device's ID from the first response parameter
                    // replaces the requested one, and the session counts as open.
                    mSession.SessionID = resp.Parameters[0];
                    mSession.Open();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:OpenSession", ex.Message);
                return false;
            }
        }


        /// <summary>
        /// The local session is marked closed only when the device answers OK; otherwise it stays
        /// open and false is returned.
        /// </summary>
        public bool CloseSession(CancellationToken token)
        {
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.CLOSESESSION;
                o.SessionID = mSession.SessionID;
                if (mCommunication.Request(o, null, null,token).Code == (uint)MtpResponseCode.OK)
                {
                    mSession.Close();
                    return true;
                }
                return false;
            }
                   
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:OpenSession", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a CANCELTRANSACTION event without waiting for a reply. It returns true even when
        /// sending fails, because SendEvent logs and swallows its own errors.
        /// </summary>
        public bool CancelTransaction(CancellationToken token)
        {
            //
            // cancel events are included in communication's read and write operations!! 
            //
            try
            {
                MtpEvent ev = new MtpEvent();
                ev.Code = (ushort)MtpEventCode.CANCELTRANSACTION;
                ev.SessionID = mSession.SessionID;
                mCommunication.SendEvent(ev);
                Logger.Instance.Error("MtpDevice:CancelTransaction", "cancel event sended...");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:CancelTransaction", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The object handle goes in slot 0 and the category ID in slot 1, the reverse of the
        /// argument order.
        /// </summary>
        public bool DeleteObject(uint categoryID,uint handle, CancellationToken token)
        {
            try
            {
                MtpOperation o = new MtpOperation();
                o.Code = (ushort)MtpOperationCode.DELETEOBJECT;
                o.SessionID = mSession.SessionID;
                o.Parameters[0] =handle;
                o.Parameters[1] = categoryID;
                if(mCommunication.Request(o, null, null, token).Code == (uint)MtpResponseCode.OK)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpDevice:GetObjectPropertyList", ex.Message);
                return false;
            }
        }
    }
}
