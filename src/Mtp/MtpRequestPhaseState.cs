/*
 * Sends the request phase of an MTP transaction. It encodes the operation container, then sends
 * any outgoing data as data containers before moving the transaction to the response phase.
 * Parameter data goes out as one data container, encrypted as a whole when encryption is on.
 * SENDOBJECT file data goes out as a series of containers, each holding at most BUF_SIZE plaintext
 * bytes, followed by a zero-length container. Each send method returns false at the first failed
 * write. Responses and data received during this phase are ignored.
 */
using BelsaNex.Common;
using System;
using System.Threading;
namespace BelsaNex.Mtp
{
    class MtpRequestPhaseState : IMtpPhaseState
    {
        private const int CONTAINER_HEADER_SIZE = MtpContainerHeader.PACKET_LEN;
        private const int DATA_HEADER_SIZE = MtpHeader.HEADER_LEN;

        /// <summary>
        /// Makes the operation the transaction's command and gives it the next transaction ID
        /// before encoding it. Replies are later matched against that ID. With nothing to send, the
        /// transaction moves to DataPhase to wait for incoming data. With data, it passes through
        /// DataPhase and ends in ResponsePhase.
        /// </summary>
        public bool Send(MtpTransaction context, MtpOperation o, IDataReader sender,CancellationToken token)
        {
            context.Command = o;
            context.Increase();
            o.TransactionID = context.TransactionId;
            o.Print();
            byte[] buf = MtpCdec.EncodeOperation(o);
            if (!context.Communication.Send(buf, 0, buf.Length))
            {
                return false;
            }
            if (sender != null)
            {
                context.Transition(MtpTransactionPhase.DataPhase);
                if (!SendData(context, sender, token))
                {
                    return false;
                }
                context.Transition(MtpTransactionPhase.ResponsePhase);
            }
            else
            {
                context.Transition(MtpTransactionPhase.DataPhase);
            }
            return true;
        }
        /// <summary>
        /// Events are encoded and sent as they are; the transaction's phase does not change.
        /// </summary>
        public bool Send(MtpTransaction context, MtpEvent e)
        {
            byte[] buf = MtpCdec.EncodeEvent(e);
            return context.Communication.Send(buf, 0, buf.Length);
        }

        private bool SendParameter(MtpTransaction context, IDataReader sender,bool bEncrypt)
        {
            if (bEncrypt)
            {
                return SendParameterEncrypted(context, sender);
            }
            return SendParameter(context, sender);
        }
        /// <summary>
        /// Writes a single data container. Its length field covers both headers plus the whole
        /// payload. The payload is then streamed in 102,400-byte pieces with no further headers.
        /// For example, a 300-byte parameter gives a length of 300 + CONTAINER_HEADER_SIZE +
        /// DATA_HEADER_SIZE.
        /// </summary>
        private bool SendParameter(MtpTransaction context, IDataReader sender)
        {
            int nPackageSize = 1024 * 100;
            byte[] buf = new byte[nPackageSize];
            int nRead = 0;

            int pos = 0;
            // The header is built by hand in buf, in this order: length, DATA type, operation
            // code, session ID, transaction ID.
            PrimitiveTypeCdec.EncodeUInt32((UInt32)sender.GetLength() + CONTAINER_HEADER_SIZE + DATA_HEADER_SIZE,buf,ref pos);
            PrimitiveTypeCdec.EncodeUInt16((ushort)MtpContatinerType.DATA,buf,ref pos);
            PrimitiveTypeCdec.EncodeUInt16(context.Command.Code,buf,ref pos);
            PrimitiveTypeCdec.EncodeUInt32(context.Command.SessionID,buf,ref pos);
            PrimitiveTypeCdec.EncodeUInt32(context.Command.TransactionID,buf,ref pos);
            if(!context.Communication.Send(buf, 0, CONTAINER_HEADER_SIZE + DATA_HEADER_SIZE))
            {
                return false;
            }
            while((nRead = sender.Read(buf,0,nPackageSize))>0)
            {
                if (!context.Communication.Send(buf, 0, nRead))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only SENDOBJECT takes the chunked file path and honours the token. Every other operation
        /// sends its data as one parameter container.
        /// </summary>
        private bool SendData(MtpTransaction context, IDataReader sender,CancellationToken token)
        {
            if (context.Command.Code == (ushort)MtpOperationCode.SENDOBJECT)
            {
                return SendFileData(context, sender, token);
            }
            return SendParameter(context, sender, context.Encrypted);
        }

        /// <summary>
        /// Sends the file in BUF_SIZE blocks, each as its own data container. It stops once
        /// Transfered reaches the reader's length, on a failed send, or on cancellation, which is
        /// reported to the reader through Cancled. If every read fills the buffer, a 2,500,000-byte
        /// file goes out as 1,048,576 + 1,048,576 + 402,848 bytes.
        /// </summary>
        private bool SendFileData(MtpTransaction context, IDataReader sender,CancellationToken token)
        {
            int nPackageSize = MtpReceiver.BUF_SIZE;
            byte[] buf = new byte[nPackageSize];
            int nRead = 0;

            DataProgress progress = new DataProgress();
            progress.Transfered = 0;
            progress.Count = sender.GetLength() ;
            // An empty source sends only the terminating zero-length block, after telling the
            // reader about the zero progress.
            if (progress.Count < 1)
            {
                sender.OnDataReaded(progress);
                return SendEndBlock(context);
            }
            bool bRes = true;
            while ((nRead = sender.Read(buf, 0, nPackageSize)) > 0)
            {
                if (token.IsCancellationRequested)
                {
                    progress.Cancled = true;
                    sender.OnDataReaded(progress);
                    break;
                }
                progress.Data = buf;
                progress.Length = nRead;
                progress.Transfered += (ulong)progress.Length;
                progress.Offset = 0;
                if(!SendDataBlock(context, sender, progress,context.Encrypted))
                {
                    bRes = false;
                    break;
                }
                if(progress.Transfered >= progress.Count)
                {
                    break;
                }
            }
            // The end block is sent even after a failed or cancelled block. The result is false if
            // either send failed.
            return SendEndBlock(context) && bRes;
        }

        private bool SendDataBlock(MtpTransaction context,
            IDataReader sender, DataProgress progress,bool bEncrypt)
        {
            if (bEncrypt)
            {
                return SendDataBlockEncrypted(context, sender, progress);
            }
            return SendDataBlock(context, sender, progress);
        }
        private bool SendDataBlock(MtpTransaction context, 
            IDataReader sender,DataProgress progress)
        {
            // Each block gets its own data header, carrying the block's length. The reader is
            // notified only after both writes succeed.
            byte[] header = MtpCdec.EncodeDataHeader((UInt32)progress.Length,context.Command);
            if (!context.Communication.Send(header, 0, header.Length))
            {
                return false;
            }
            if (!context.Communication.Send(progress.Data, 
                progress.Offset, progress.Length))
            {
                return false;
            }
            sender.OnDataReaded(progress);
            return true;
        }

        /// <summary>
        /// A data header with length 0 ends the file. The receiving side treats such a container as
        /// the end of the transfer.
        /// </summary>
        private bool SendEndBlock(MtpTransaction context)
        {
            byte[] buf = MtpCdec.EncodeDataHeader(0, context.Command);
            return context.Communication.Send(buf, 0, buf.Length);
        }
        public void ReceiveResponse(MtpTransaction context, MtpResponse o)
        {
            
        }
        public void ReceiveData(MtpTransaction context, DataProgress progress)
        {
            
        }

        /// <summary>
        /// Reads the whole parameter in one call and encrypts it as one unit. The length field
        /// therefore uses the ciphertext length, which PKCS7 pads to the next multiple of 16: for
        /// example, 30 bytes become 32 and 32 bytes become 48.
        /// </summary>
        private bool SendParameterEncrypted(MtpTransaction context, IDataReader sender)
        {
            byte[] buf = new byte[sender.GetLength() ];
            int nRead = 0;
            nRead = sender.Read(buf, 0, buf.Length);
            byte[] encrypt = MtpSecurity.Encrypt(buf, 0, nRead);
            
            byte[] header = new byte[CONTAINER_HEADER_SIZE + DATA_HEADER_SIZE];
            int pos = 0;
            PrimitiveTypeCdec.EncodeUInt32((UInt32)(encrypt.Length + CONTAINER_HEADER_SIZE + DATA_HEADER_SIZE), header, ref pos);
            PrimitiveTypeCdec.EncodeUInt16((ushort)MtpContatinerType.DATA, header, ref pos);
            PrimitiveTypeCdec.EncodeUInt16(context.Command.Code, header, ref pos);
            PrimitiveTypeCdec.EncodeUInt32(context.Command.SessionID, header, ref pos);
            PrimitiveTypeCdec.EncodeUInt32(context.Command.TransactionID, header, ref pos);
            if (!context.Communication.Send(header, 0, CONTAINER_HEADER_SIZE + DATA_HEADER_SIZE))
            {
                return false;
            }
            if (!context.Communication.Send(encrypt, 0,encrypt.Length))
                {
                    return false;
                }
            
            return true;
        }

        /// <summary>
        /// The data header carries the encrypted length, not progress.Length, so the receiver reads
        /// exactly the ciphertext for this block.
        /// </summary>
        private bool SendDataBlockEncrypted(MtpTransaction context,IDataReader sender,DataProgress progress)
        {
            byte[] encrypt = MtpSecurity.Encrypt(progress.Data, progress.Offset, progress.Length);
            byte[] header = MtpCdec.EncodeDataHeader((UInt32)encrypt.Length, context.Command);
            if (!context.Communication.Send(header, 0, header.Length))
            {
                return false;
            }
            if (!context.Communication.Send(encrypt, 0, encrypt.Length))
            {
                return false;
            }
            sender.OnDataReaded(progress);
            return true;
        }
    }
}
