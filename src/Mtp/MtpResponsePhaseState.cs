/*
 * Behaviour of a transaction while it waits for a response. New operations are refused, events may
 * still be sent, data is ignored, and an incoming response ends the phase.
 */
using BelsaNex.Common;
using System.Threading;

namespace BelsaNex.Mtp
{
    class MtpResponsePhaseState : IMtpPhaseState
    {
        public bool Send(MtpTransaction context, MtpOperation o, IDataReader sender, CancellationToken token)
        {
            Logger.Instance.Error("MtpResponsePhaseState:Send", "in response phase to send request");
            return false;
        }
        public bool Send(MtpTransaction context, MtpEvent e)
        {
            byte[] bs = MtpCdec.EncodeEvent(e);
            return context.Communication.Send(bs, 0, bs.Length);
        }
        public void ReceiveResponse(MtpTransaction context, MtpResponse o)
        {
            context.Response = o;
            // The phase moves back to RequestPhase before OnResponseReceived runs, so code called
            // from that callback already sees the transaction out of the response phase.
            context.Transition(MtpTransactionPhase.RequestPhase);
            context.Communication.OnResponseReceived(o);
        }
        public void ReceiveData(MtpTransaction context, DataProgress progress)
        {
        }
    }
}
