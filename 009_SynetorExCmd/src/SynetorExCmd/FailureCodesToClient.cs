/*
 * Fixed integer codes reported in place of an HTTP status when reading configuration, sending a
 * probe or resolving a host fails.
 */
namespace SynetorExCmd
{
    internal enum FailureCodesToClient
    {
        NoProbeUrl = 2,
        ExceptionReadingConfig = 3,
        EmptyProbeUrl = 4,
        UnknownExceptionAtSend = 5,
        NoTransparentCaptureProbeAddress = 6,
        EmptyTransparentCaptureProbeAddress = 7,
        NoProxyPort = 8,
        BadProxyPort = 9,
        FailedToResolve = 10,
        NoDnsHosts = 11

    }
}
