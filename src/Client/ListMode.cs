/*
 * Defines three uppercase mode values, with FILES as the default zero value.
 */
namespace Belmetra.Client
{
    public enum ListMode
    {
        FILES,
        EMAIL,
        ALL
    }
}
