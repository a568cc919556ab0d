/*
 * Reads probe settings from config.json and user.json, checks the ones the requested probe type
 * needs, and sends the probe through SendCmdProbe with the matching proxy. It returns the probe's
 * exit code. It returns a FailureCodesToClient value cast to int when a needed setting is missing,
 * empty or out of range, or when any exception is thrown. All settings are read first and checked
 * afterwards, so a missing key takes precedence over an empty value.
 */
using PrintLog;
using ConfigLib;
using System;
using System.Net;

namespace SynetorExCmd
{
    class SynetorExCmd
    {
        internal static int SendExternalProbe2Nevada(ProbeType probeType)
        {
            // Stays -1 if probeType matches none of the four switch cases.
            int exitCode = -1;
            string localProxyIpV4;
            string proxyUrl = "";
            string proxyTransparentAddress = "";
            int proxyPort = -1;
            // Never set to true here, so every HTTP probe is sent with this flag false.
            bool skipCertValidation = false;
            string hostV4 = "";

            try
            {
                SynetorConfig config = new SynetorConfig("config.json", "user.json");
                localProxyIpV4 = config.ReadLocalProxyIpV4();
                Print.Info("localProxyIpV4: " + localProxyIpV4);

                // A null result means the key is absent. An empty string gets past this check and
                // is caught later by the emptiness check, which returns EmptyProbeUrl instead of
                // NoProbeUrl.
                var dynamicProxyUrl = config.ReadValueFromJson("ex_proxyProbeUrl");
                if (dynamicProxyUrl != null)
                    proxyUrl = Convert.ToString(dynamicProxyUrl);
                else
                {
                    Print.Error("ProbeURL is missing from config");
                    return (int)FailureCodesToClient.NoProbeUrl;
                }

                if (probeType == ProbeType.ProbeTypeHttpNExt)
                {
                    var dynamicProxyTransparentAddress= config.ReadValueFromJson("ex_TransparentCaptureProbeAddress");
                    if(dynamicProxyTransparentAddress != null)
                        proxyTransparentAddress = Convert.ToString(dynamicProxyTransparentAddress);
                    else
                    {
                        Print.Error("ex_TransparentCaptureProbeAddress is missing from config");
                        return (int)FailureCodesToClient.NoTransparentCaptureProbeAddress;
                    }
                }

                if (probeType == ProbeType.ProbeTypeHttpSynetor)
                {
                    var dynamicProxyPort = config.ReadValueFromJson("httpProxyPort");
                    if (dynamicProxyPort != null)
                        proxyPort = Convert.ToInt32(dynamicProxyPort);
                    else
                    {
                        Print.Error("httpProxyPort is missing from config");
                        return (int)FailureCodesToClient.NoProxyPort;
                    }
                }

                // DNS probes use only the URL. HTTP types pass the first dns_hosts_v4 entry as
                // hostV4, and a missing key leaves hostV4 empty rather than failing. An empty
                // array would throw on [0] and end up in the catch.
                if (probeType != ProbeType.ProbeTypeDns)
                {
                    dynamic dynamicHostV4 = config.ReadValueFromJson("dns_hosts_v4");
                    if (dynamicHostV4 != null)
                        hostV4 = dynamicHostV4[0];
                }

                if (proxyUrl == "")
                {
                    Print.Error("Empty ProbeURL in config");
                    return (int)FailureCodesToClient.EmptyProbeUrl;
                }

                if ((probeType == ProbeType.ProbeTypeHttpNExt) && (proxyTransparentAddress == ""))
                {
                    Print.Error("Empty Transparent Probe Address in config");
                    return (int)FailureCodesToClient.EmptyTransparentCaptureProbeAddress;
                }

                if (probeType == ProbeType.ProbeTypeHttpSynetor)
                {
                    // Only the Synetor type checks the port because the other types leave
                    // proxyPort at -1. For example, a configured port of 0 or 70000 returns
                    // BadProxyPort.
                    if (proxyPort < 1 || proxyPort > 65535)
                    {
                        Print.Error($"Bad proxy port: {proxyPort}");
                        return (int)FailureCodesToClient.BadProxyPort;
                    }
                }

                // Proxy choice by type: System sends with no proxy, Synetor uses the local IPv4
                // address and port, and NExt uses the transparent capture address.
                switch (probeType)
                {
                    case ProbeType.ProbeTypeDns:
                        {
                            exitCode = SendCmdProbe.SendExternalProbe2NevadaDns(proxyUrl);
                            break;
                        }
                    case ProbeType.ProbeTypeHttpSystem:
                        {
                            exitCode = SendCmdProbe.SendExternalProbe2NevadaHttp(proxyUrl, null, localProxyIpV4, skipCertValidation, hostV4);
                            break;
                        }
                    case ProbeType.ProbeTypeHttpSynetor:
                        {
                            exitCode = SendCmdProbe.SendExternalProbe2NevadaHttp(proxyUrl, new WebProxy(localProxyIpV4, proxyPort), localProxyIpV4, skipCertValidation, hostV4);
                            break;
                        }
                    case ProbeType.ProbeTypeHttpNExt:
                        {
                            exitCode = SendCmdProbe.SendExternalProbe2NevadaHttp(proxyUrl, new WebProxy(proxyTransparentAddress), localProxyIpV4, skipCertValidation, hostV4);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Any exception in the try block, including one thrown while sending the probe, is
                // logged and returned as ExceptionReadingConfig.
                Print.Error("Exception reading config file: " + e.Message);
                return (int)FailureCodesToClient.ExceptionReadingConfig;
            }
            return exitCode;
        }

    }
}
