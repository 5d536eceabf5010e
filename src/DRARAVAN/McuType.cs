namespace DRARAVAN
{
    /// <summary>
    /// Supported MCUs, each value the type code the bootloader reports
    /// </summary>
    public enum McuType
    {
        /// <summary>
        /// STC8H8K64U
        /// </summary>
        STC8H8K64U = 0xF784,
        /// <summary>
        /// STC8H1K08
        /// </summary>
        STC8H1K08 = 0xF734
    }
}
