/*
 * Defines a single-member enum whose only value, Downloads, is zero.
 */
namespace Belmetra.Client
{
    public enum KnownFolder
    {
        Downloads
    }
}
