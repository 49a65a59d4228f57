/*
 * Defines the five event categories that LogWindow passes to App.LogModel.Logs.
 */
namespace Belmetra.Client.Log
{
    public enum LogEventType
    {
        Index,
        Preview,
        Process,
        App,
        Web
    }
}
