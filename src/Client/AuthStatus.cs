/*
 * Defines eight named status values, with Success as the default zero value.
 */
namespace Belmetra.Client
{
    public enum AuthStatus
    {
        Success,
        TechnicalError,
        ServerNotFound,
        AuthenticationError,
        CertificateError,
        ForbiddenByPolicy,
        NotConnected,
        NoAccounts
    }
}
