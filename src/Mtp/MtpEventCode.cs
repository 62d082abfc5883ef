/*
 * Event codes; MtpEvent.Print casts its Code to this enum for logging.
 */
namespace BelsaNex.Mtp
{
    enum MtpEventCode
    {
        CANCELTRANSACTION=0x4001,
        OBJECTADDED=0x4002,
    }
}
