/*
 * Defines four mode values, with None as the zero default.
 */
namespace Belmetra.Client
{
    public enum WizardMode
    {
        None,
        Wizard,
        SearchWindow,
        ShowSplash
    }
}
