/*
 * Defines four log message kinds, numbered implicitly 0 to 3 in declaration order.
 */
namespace Dornebex.LogUtility
{
    public enum LogType
    {
        Normal,
        Data,
        Warning,
        Error
    }
}
