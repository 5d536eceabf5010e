namespace DRARAVAN
{
    /// <summary>
    /// Why the ISP task failed
    /// </summary>
    public enum FailReason
    {
        /// <summary>
        /// No failure
        /// </summary>
        NULL,
        /// <summary>
        /// The port could not be opened
        /// </summary>
        openPortFailed,
        /// <summary>
        /// The port closed while detecting
        /// </summary>
        portCloseAtDeceting,
        /// <summary>
        /// The MCU or its EEPROM size is not the expected one
        /// </summary>
        mcuTypeNotMatch,
        /// <summary>
        /// The MCU did not answer in time
        /// </summary>
        ispTimeOut
    }
}
