namespace DRARAVAN
{
    /// <summary>
    /// The state of the ISP task
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Not running
        /// </summary>
        idle,
        /// <summary>
        /// Waiting for the bootloader to answer
        /// </summary>
        detecting,
        /// <summary>
        /// Talking to the bootloader
        /// </summary>
        atisp
    }
}
