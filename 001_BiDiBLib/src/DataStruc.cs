/*
 * Defines two byte-sized enumerations: one naming the interface kinds, and one holding the RC
 * constants, which are grouped by use and often share values.
 */
namespace BiDiBLib
{
    public enum InterfaceTechnology : byte
    {
        NO = 0x00,
        BiDiB_Serial = 0x01,
        BiDiB_Network = 0x02,
    }

    public enum RCPLUS : byte
    {
        RC_P0 = 0x00,
        RC_P1 = 0x01,

        /// <summary>
        /// RC_P0, RC_TYPE_LOCO, RC_BIND and several later names all equal 0x00, so a raw byte cast
        /// to this enum cannot tell them apart.
        /// </summary>
        RC_TYPE_LOCO = 0x00,
        /// <summary>
        /// 0x20 &gt;&gt; 4 evaluates to 0x02, the same value as RC_GET_TID and RC_TID.
        /// </summary>
        RC_TYPE_ACC = 0x20 >> 4,

        RC_BIND = 0x00,
        RC_PING = 0x01,
        RC_GET_TID = 0x02,
        RC_TID = 0x02,
        RC_SET_TID = 0x03,
        RC_PING_ONCE = 0x04,
        RC_FIND = 0x06,

        RC_PING_ONCE_P0 = 0x04,
        RC_PING_ONCE_P1 = 0x05,
        RC_FIND_P0 = 0x06,
        RC_FIND_P1 = 0x07,

        RC_BIND_ACCEPTED = 0x00,
        RC_COLLISION = 0x04,

        RC_PING_COLLISION = 0x04,
        RC_FIND_COLLISION = 0x06,
        RC_PONG_OKAY = 0x08,
        RC_PONG_NEW = 0x0C,

        RC_BIND_ACCEPTED_LOCO = 0x00,
        /// <summary>
        /// Taken from RC_TYPE_ACC, so this is 0x02.
        /// </summary>
        RC_BIND_ACCEPTED_ACCESSORY = RC_TYPE_ACC,

        RC_PING_COLLISION_P0 = 0x04,
        RC_PING_COLLISION_P1 = 0x05,

        RC_FIND_COLLISION_P0 = 0x06,
        RC_FIND_COLLISION_P1 = 0x07,

        RC_PONG_OKAY_LOCO_P0 = 0x08,
        RC_PONG_OKAY_LOCO_P1 = 0x09,

        RC_PONG_OKAY_ACCESSORY_P0 = 0x0A,
        RC_PONG_OKAY_ACCESSORY_P1 = 0x0B,

        RC_PONG_NEW_LOCO_P0 = 0x0C,
        RC_PONG_NEW_LOCO_P1 = 0x0D,

        RC_PONG_NEW_ACCESSORY_P0 = 0x0E,
        RC_PONG_NEW_ACCESSORY_P1 = 0x0F
    }
}
