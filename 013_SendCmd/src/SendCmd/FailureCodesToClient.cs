/*
 * Names the probe kinds and the integer failure codes handed back to the client. The probe code
 * here returns UnknownExceptionAtSend, FailedToResolve and NoDnsHosts, and the codes start at 2.
 */
namespace SendCmd
{
    enum ProbeType
    {
        ProbeTypeHttpSystem = 0,
        ProbeTypeHttpSYNETOR = 1,
        ProbeTypeHttpNExt = 2,
        ProbeTypeDns = 3,
    };

    enum FailureCodesToClient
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
