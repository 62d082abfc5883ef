/*
 * Shared enums for connection state, transfer direction, file categories, file change actions and
 * storage types. Each member's value is fixed explicitly or by position. The nonzero members of
 * CoffeeFileCategory count down from 0x7fffffff.
 */
namespace BelsaNex.Common
{
    public enum ConnectionState
    {
        NONE = 0,
        DISCONNECTED,
        CONNECTED
    }
    public enum TransferDirect
    {
        SEND = 0,
        RECEIVE
    }
    public enum CoffeeFileCategory :uint
    {
        NONE = 0x00000000,
        PITCTURE = 0x7fffffff,
        AUDIO = 0x7ffffffe,
        VIDEO = 0x7ffffffd,
        DOCUMENT = 0x7ffffffc,
        COMPRESS = 0x7ffffffb,
        APP = 0x7ffffffa,
    }

    public enum CoffeeFileAction
    {
        UNDEFINED=0,
        ADDED = 0x00000001,   // The file was added.
        DELETED = 0x00000002,   // The file was deleted.
        CHANGED = 0x00000003   // The file was changed.
    }

    public enum MtpStorageType
    {
        PRIMARY_FIXED = 0x0003,
        VIRTUAL = 0x000F
    }
}
