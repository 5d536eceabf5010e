using System.Linq;

namespace Tool
{
    /// <summary>
    /// Utils to show bytes as text
    /// </summary>
    public static class ToStringHelper
    {
        /// <summary>
        /// How bytes are shown
        /// </summary>
        public enum DispType
        {
            /// <summary>
            /// Two upper-case hex digits a byte
            /// </summary>
            Hex
        }

        /// <summary>
        /// Show a byte as text
        /// </summary>
        /// <param name="value">the byte</param>
        /// <param name="type">see <see cref="DispType"/></param>
        /// <returns>the text</returns>
        public static string ToString(byte value, DispType type)
        {
            return value.ToString("X2");
        }

        /// <summary>
        /// Show bytes as text
        /// </summary>
        /// <param name="values">the bytes</param>
        /// <param name="type">see <see cref="DispType"/></param>
        /// <param name="separator">text between two bytes</param>
        /// <returns>the text</returns>
        public static string ToString(byte[] values, DispType type, string separator)
        {
            return string.Join(separator, values.Select(value => ToString(value, type)));
        }
    }
}
