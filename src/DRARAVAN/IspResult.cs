namespace DRARAVAN
{
    /// <summary>
    /// The result of the ISP task
    /// </summary>
    public enum IspResult
    {
        /// <summary>
        /// The task finished
        /// </summary>
        success,
        /// <summary>
        /// The task stopped, see <see cref="FailReason"/>
        /// </summary>
        failed
    }
}
