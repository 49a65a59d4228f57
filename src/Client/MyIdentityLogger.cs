using Microsoft.IdentityModel.Abstractions;

namespace Belmetra.Client;
internal class MyIdentityLogger : IIdentityLogger
{
    public bool IsEnabled(EventLogLevel eventLogLevel)
    {
        // Verbose is the highest level in EventLogLevel, so every level passes.
        return eventLogLevel <= EventLogLevel.Verbose;
    }

    public void Log(LogEntry entry)
    {
        // Only the message is forwarded; the entry's own level is dropped.
        Logger.Info(entry.Message);
    }
}
