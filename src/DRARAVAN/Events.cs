namespace DRARAVAN
{
    /// <summary>
    /// Callbacks of the ISP task, implemented by the caller
    /// </summary>
    public interface Events
    {
        /// <summary>
        /// A new line of information
        /// </summary>
        /// <param name="info">information text</param>
        void OnInfoChange(string info);

        /// <summary>
        /// The progress changed
        /// </summary>
        /// <param name="progress">progress from 1 to 100</param>
        void OnProgressChange(int progress);

        /// <summary>
        /// The task ended
        /// </summary>
        /// <param name="result">see <see cref="IspResult"/></param>
        /// <param name="reason">see <see cref="FailReason"/></param>
        void OnStatusChange(IspResult result, FailReason reason);
    }
}
