namespace AnvizT50SDKWrapper
{
    /// <summary>
    /// Errors reported by the wrapper and their readable messages
    /// </summary>
    public static class DLL_Errors
    {
        #region Error Codes

        public enum LastError : int
        {
            Error_UnspecifiedError          = 0,
            Error_CommandAlreadyInExecution = 1,
            Error_ExecutionTimeExceeded     = 2
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get a readable message for an error
        /// </summary>
        /// <param name="lastError">Error to describe</param>
        /// <returns>The error's message</returns>
        public static string GetStringFromLastError(LastError lastError)
        {
            switch (lastError)
            {
                case LastError.Error_CommandAlreadyInExecution:
                    return "A command is already in execution on the device";
                case LastError.Error_ExecutionTimeExceeded:
                    return "The device did not answer the command in time";
                default:
                    return "Unspecified error on the connection to the device";
            }
        }

        #endregion
    }
}
