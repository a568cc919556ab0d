/*
 * Result codes for the client: OK is zero and the others count up from two, which makes
 * ExceptionReadingConfig three.
 */
namespace SendCmd
{
    enum FailureCodesToClient
    {
        OK = 0,
        NoProbeUrl = 2,
        ExceptionReadingConfig,
        EmptyProbeUrl,
        UnknownExceptionAtSend,
        NoTransparentCaptureProbeAddress,
        EmptyTransparentCaptureProbeAddress,
        NoProxyPort,
        BadProxyPort,
        FailedToResolve,
        NoDnsHosts
    };
}
