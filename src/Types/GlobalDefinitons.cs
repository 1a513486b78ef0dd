namespace CutterProtocol2.Types
{
    /// <summary>
    /// One byte value space shared by status codes and request codes.
    /// </summary>
    public enum GlobalDefinitons : byte
    {
        /// <summary>
        /// Status codes all have the high bit set, 0x80 and above.
        /// </summary>
        STAT_OK = 0x80,
        STAT_RX_OVERFLOW = 0x86,
        STAT_TX_OVERFLOW = 0x87,
        STAT_GEN_ERR = 0x88,
        STAT_DEVRQ_ERR = 0x89,
        STAT_DEVID_ERR = 0x8A,
        STAT_DATABLOCK_ERR = 0x8B,
        STAT_PAR_OUTOFRAN = 0x8C,
        STAT_DATA_ERR = 0x8D,
        STAT_ACC_DENIED = 0x8F,
        STAT_ACC_ENABLED = 0x92,
        STAT_FLASH_BUSY = 0x93,
        STAT_FLASH_TIMEOUT = 0x94,
        STAT_IDENT_ACCEPTED = 0x95,
        STAT_RX_TIMEOUT = 0x90,
        STAT_DEV_BOOT = 0xA0,
        STAT_REGISTER_RQ = 0xA1,
        /// <summary>
        /// 0xC0 is the highest status code listed here.
        /// </summary>
        STAT_DEVICE_ERR = 0xC0,

        //Requests
        /// <summary>
        /// Request codes here sit below 0x80, keeping them apart from status codes and letting a
        /// receiver tell a status byte from a request byte by the high bit.
        /// </summary>
        RQ_IS_READ_CFG = 0x61,
        RQ_IS_WRITE_CFG = 0x62,
        RQ_IS_LOAD_CFG = 0x63,
        RQ_IS_SAVE_CFG = 0x64,
        RQ_IS_GET_STATE = 0x65
    }
}
