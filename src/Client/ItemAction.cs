/*
 * Defines six action values; None comes first and is the default.
 */
namespace Belmetra.Client
{
    public enum ItemAction
    {
        None,
        Reply,
        Forward,
        ReplyAll,
        Delete,
        Open
    }
}
