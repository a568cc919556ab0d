namespace SynetorExCmd
{
    #region Restart

    /// <summary>
    /// Definitions for restarting a service
    /// </summary>
    class Restart
    {
        #region Windows API functions, constants and structures

        #region Enums and Structs
        /// <summary>
        /// Defines result codes for service restart
        /// </summary>
        public enum RestartServiceStatus
        {
            /// <summary>
            /// Service restart OK
            /// </summary>
            Success = 0,
            /// <summary>
            /// Failed to stop the service
            /// </summary>
            FailOnStop = 1,
            /// <summary>
            /// Failed to start the service
            /// </summary>
            FailOnStart = 2
        };

        #endregion

        /// <summary>
        /// Win32 error code for a service that does not exist.
        /// </summary>
        private const int ErrorServiceDoesNotExist = 1060;

        #endregion
    }
    #endregion

}
