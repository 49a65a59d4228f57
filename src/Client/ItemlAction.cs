namespace Belmetra.Client
{
    public enum ItemlAction
    {
        None,
        Reply,
        Forward,
        ReplyAll,
        Delete,
        Open
    }
}
