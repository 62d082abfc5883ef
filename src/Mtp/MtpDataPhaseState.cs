/*
 * Handles a transaction while it is in the data phase. New requests are refused and logged, and
 * events are encoded and sent through the transaction's communication. Incoming data goes to the
 * optional data receiver and then to the communication, and a response ends the phase.
 */
using BelsaNex.Common;
namespace BelsaNex.Mtp
{
    class MtpDataPhaseState : IMtpPhaseState
    {
        public bool Send(MtpTransaction context, MtpOperation o, IDataReader sender, System.Threading.CancellationToken token)
        {
            Logger.Instance.Error("MtpDataPhaseState:Send", "in data phase to send request");
            return false;
        }
        public bool Send(MtpTransaction context, MtpEvent e)
        {
            byte[] buf = MtpCdec.EncodeEvent(e);
            return context.Communication.Send(buf, 0, buf.Length);
        }

        public void ReceiveResponse(MtpTransaction context, MtpResponse o)
        {
            context.Response = o;
            // The phase switches back and the response is stored before the communication is
            // notified, so its handler sees the transaction already in the request phase.
            context.Transition(MtpTransactionPhase.RequestPhase);
            context.Communication.OnResponseReceived(o);
        }
        public void ReceiveData(MtpTransaction context, DataProgress progress)
        {
            // A data receiver is optional; without one, progress only reaches the communication.
            if (context.Data != null )
            {
                context.Data.OnDataReceived(progress);
            }
            context.Communication.OnDataReceived(progress);
        }
    }
}
