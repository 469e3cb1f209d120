using System;

namespace AnvizT50SDKWrapper
{
    /// <summary>
    /// Raised by the wrapper when a command fails, times out or the connection reports an error
    /// </summary>
    /// <param name="sender">Wrapper that raised the error</param>
    /// <param name="message">Readable message of the last error</param>
    /// <param name="exception">Exception behind the error, or null</param>
    public delegate void ErrorReceivedEventHandler(object sender, string message, Exception exception);

    /// <summary>
    /// Raised by the wrapper when the device pushes a punch (kqinfo) in real-time mode
    /// </summary>
    /// <param name="sender">Wrapper that received the punch</param>
    /// <param name="userID">User ID of the punch</param>
    /// <param name="verifyMode">Verify mode of the punch</param>
    /// <param name="inOutStatus">In/out status of the punch</param>
    /// <param name="dateTime">Date and time of the punch on the device's clock</param>
    public delegate void NewMovimentEventHandler(object sender, string userID, string verifyMode, string inOutStatus, DateTime dateTime);
}
