/*
 * Defines two severity values, with Info as the default and Error second.
 */
namespace Belmetra.Client.Log
{
    public enum LogLevel
    {
        Info,
        Error
    }
}
