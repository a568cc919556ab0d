/*
 * Defines two internal enums with explicit integer values: one lists failure codes, the other
 * numbers probe kinds from 0 to 3.
 */
using LoggerLib;

namespace SynetorExCmd
{
    internal enum FailureCodesToClient
    {
        /// <summary>
        /// Numbering starts at 2, so no member has the value 0 or 1.
        /// </summary>
        NoProbeUrl = 2,
        ExceptionReadingConfig = 3,
        EmptyProbeUrl = 4,
        UnknownExceptionAtSend = 5,
        NoTransparentCaptureProbeAddress = 6,
        EmptyTransparentCaptureProbeAddress = 7,
        NoProxyPort = 8,
        BadProxyPort = 9,
        FailedToResolve = 10,
        NoDnsHosts = 11,
    }

    internal enum ProbeType
    {
        ProbeTypeHttpSystem = 0,
        ProbeTypeHttpSynetor = 1,
        ProbeTypeHttpNExt = 2,
        ProbeTypeDns = 3
    }
}
