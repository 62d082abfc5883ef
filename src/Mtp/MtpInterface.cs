/*
 * Contracts for moving protocol messages. IDataReader supplies outgoing bytes through Read and is
 * told of progress through OnDataReaded. IDataReceiver takes incoming data progress and states the
 * expected size. IMtpCommunication sends raw bytes and takes decoded responses, data and events.
 * IMtpPhaseState lets each transaction phase handle sending and receiving against the
 * MtpTransaction passed in.
 */
using System;
using System.Threading;
using BelsaNex.Common;

namespace BelsaNex.Mtp
{
    interface IDataReader
    {
        int Read(byte[] bs, int offset, int length);
        UInt64 GetLength();
        void OnDataReaded(DataProgress progress);
    }
    interface IDataReceiver
    {
        void OnDataReceived(DataProgress progress);
        UInt64 GetDataSize();
    }
    interface IMtpCommunication
    {
        void OnResponseReceived(MtpResponse o);
        void OnDataReceived(DataProgress progress);
        void OnEventReceived(MtpEvent o);
        bool Send(byte[] bs, int offset, int length);
    }
    interface IMtpPhaseState
    {
        bool Send(MtpTransaction context, MtpOperation o, IDataReader sender, CancellationToken token);
        void ReceiveResponse(MtpTransaction context, MtpResponse o);
        void ReceiveData(MtpTransaction context, DataProgress progress);
        bool Send(MtpTransaction context, MtpEvent e);
    }


}
