/*
 * Restarts a named Windows service through ServiceController. It stops the service if it is
 * running or a forced stop is requested, optionally waits for a process with the same name to exit
 * and kills it if it does not, then starts the service and waits for Running. Service runs this
 * sequence up to twice, skipping the second run when the failure reports error 1060. It turns the
 * outcome into 0 or an error code.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace SynetorExCmd
{

    class Restart
    {
        /// <summary>
        /// When a failed start reports this native code, Service skips its second attempt.
        /// </summary>
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

        /// <summary>
        /// Marks the stage at which restartService ended; Service only distinguishes Success from
        /// the other values.
        /// </summary>
        public enum RestartServiceStatus : int
        {
            Success = 0,
            FailOnStop = 1,
            FailOnStart = 2
        }

        /// <summary>
        /// Stop failures are only logged, and the start step is attempted afterwards. errorCode is
        /// written only when the start fails, with the inner Win32 native code or -1 if there is
        /// none.
        /// </summary>
        public static RestartServiceStatus restartService(string svcName, int stopTimeoutMsec, int startTimeoutMsec, int waitForExitOnStopSec, ref int errorCode, bool forceStop)
        {
            RestartServiceStatus retVal = RestartServiceStatus.FailOnStop;
            ServiceController svcController = new ServiceController(svcName);
            // A forced stop goes ahead even when the service is not reported as Running.
            if (svcController.Status == ServiceControllerStatus.Running || forceStop)
            {
                bool forceStopWaitForExit = false;
                TimeSpan timeout = TimeSpan.FromMilliseconds(stopTimeoutMsec);
                PrintLog.Print.Info($"stop {svcName}...");
                try
                {
                    // No Stop is issued for a service that is already Stopped or StopPending, so a
                    // stop already in progress is not waited on here.
                    if (svcController.Status != ServiceControllerStatus.Stopped && svcController.Status != ServiceControllerStatus.StopPending)
                    {
                        svcController.Stop();
                        svcController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
                catch (Exception ex)
                {
                    PrintLog.Print.Error($"Exception during stop: status = {ex}");
                    // A failed stop, or a WaitForStatus timeout after the 5 seconds given by
                    // Service, enables the process wait below even when no wait time was
                    // requested.
                    forceStopWaitForExit = true;
                }

                if (waitForExitOnStopSec > 0 || forceStopWaitForExit)
                {
                    // waitforexit
                    PrintLog.Print.Info($"WaitForExit {svcName} - {waitForExitOnStopSec} sec ...");
                    // The process is matched by the service name and handled only when exactly one
                    // match exists. It gets 1000 ms per requested second, so 10 gives 10000 ms.
                    // With 0 seconds, reached through a failed stop, the check is immediate and a
                    // live process is killed at once.
                    Process[] procByName = System.Diagnostics.Process.GetProcessesByName(svcName);
                    if (procByName.Length == 1)
                    {
                        if (!procByName[0].WaitForExit(1000 * waitForExitOnStopSec))
                        {
                            PrintLog.Print.Error($"WaitForExit {svcName} failed");
                            procByName[0].Kill();
                        }
                    }
                }
            }

            try
            {
                // retVal moves to FailOnStart before Start so that a throw from Start or
                // WaitForStatus reports that stage.
                retVal = RestartServiceStatus.FailOnStart;
                TimeSpan timeout = TimeSpan.FromMilliseconds(startTimeoutMsec);
                PrintLog.Print.Info($"start {svcName}...");
                svcController.Start();
                svcController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                retVal = RestartServiceStatus.Success;
                PrintLog.Print.Info($"start {svcName} completed.");
            }
            catch (Exception ex)
            {
                errorCode = -1;

                PrintLog.Print.Error($"Exception: status = {ex}");
                // ServiceController reports native failures as an inner Win32Exception; that code,
                // for example 1060, drives the retry decision in Service.
                if (ex.InnerException != null)
                {
                    System.ComponentModel.Win32Exception win32Exception = ex.InnerException as System.ComponentModel.Win32Exception;
                    if (win32Exception != null)
                    {
                        errorCode = win32Exception.NativeErrorCode;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Uses 5-second stop and start timeouts. For example, a first failure with code 5 triggers
        /// a second attempt with errorCode reset to 0, while a failure with 1060 returns 1060 at
        /// once. The result is 0 on success, otherwise the errorCode of the last attempt.
        /// </summary>
        public static int Service(string svcName, int waitForExitOnStopSec, bool forceStop)
        {
            RestartServiceStatus status;

            int errorCode = 0;
            int stopTimeoutMsec = 5000;
            int startTimeoutMsec = 5000;

            if ((status = restartService(svcName, stopTimeoutMsec, startTimeoutMsec, waitForExitOnStopSec, ref errorCode, forceStop)) != RestartServiceStatus.Success &&
                errorCode != ERROR_SERVICE_DOES_NOT_EXIST)
            {
                // 2nd retry
                errorCode = 0;
                status = restartService(svcName, stopTimeoutMsec, startTimeoutMsec, waitForExitOnStopSec, ref errorCode, forceStop);
            }

            return (status == RestartServiceStatus.Success) ? 0 : errorCode;
        }
    }
}
