/*
 * Names three origins with explicit integer values 0, 1 and 2.
 */
namespace galvetia
{
    public enum Source
    {
        /// <summary>
        /// Form, being zero, is the default of an unassigned Source.
        /// </summary>
        Form = 0,
        Ribbon = 1,
        WebApi = 2
    }
}
