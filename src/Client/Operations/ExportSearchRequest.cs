/*
 * Extends ClientOperation with an id, a file name and a format, plus a success flag, a path and an
 * error text.
 */
namespace Belmetra.Client.Operations;

public class ExportSearchRequest : ClientOperation
{
    public string? id { get; set; }
    public string? filename { get; set; }
    public string? format { get; set; }
    public bool success { get; set; }
    public string? path { get; set; }
    public string? error { get; set; }
}
