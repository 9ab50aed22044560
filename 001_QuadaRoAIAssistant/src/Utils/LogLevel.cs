/*
 * Defines named log levels with explicit integer values, None through Error.
 */
namespace QuadaRo.AIAssistant.Utils
{
    public enum LogLevel
    {
        /// <summary>
        /// Zero is the default, so an unset LogLevel reads as None.
        /// </summary>
        None = 0,
        All = 1,
        Debug = 2,
        Info = 3,
        Error = 4,
    }
}
