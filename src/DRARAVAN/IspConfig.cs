namespace DRARAVAN
{
    /// <summary>
    /// Configs of the ISP task
    /// </summary>
    public class IspConfig
    {
        /// <summary>
        /// Serial port name, e.g. COM3
        /// </summary>
        public string portName;
        /// <summary>
        /// Baudrate to download with
        /// </summary>
        public int baudRate;
        /// <summary>
        /// Bytes sent without parity before detecting, null for none
        /// </summary>
        public byte[] prefix;
        /// <summary>
        /// Shown when the MCU does not answer in 2 seconds, null for none
        /// </summary>
        public string hint;
        /// <summary>
        /// Skip frequency trimming and hardware options
        /// </summary>
        public bool quickDownload;
        /// <summary>
        /// Only detect the MCU
        /// </summary>
        public bool deceteMcuOnly;
        /// <summary>
        /// Expected MCU
        /// </summary>
        public McuType targetMCU;
        /// <summary>
        /// Expected EEPROM size in KB, -1 to skip the check
        /// </summary>
        public int checkEepromSize = -1;
        /// <summary>
        /// EEPROM size in KB to set
        /// </summary>
        public int setEepromSize;
        /// <summary>
        /// Key of 256 bytes, null for none
        /// </summary>
        public byte[] key;
        /// <summary>
        /// Code to download
        /// </summary>
        public byte[] code;
        /// <summary>
        /// The code is encrypted
        /// </summary>
        public bool isBinEncryped;
        /// <summary>
        /// EEPROM data, null for none
        /// </summary>
        public byte[] eeprom;
        /// <summary>
        /// Address of the EEPROM data
        /// </summary>
        public int eepromStartAddress;
    }
}
