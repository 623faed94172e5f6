using NetworkLib;

namespace DllRtspClientMan
{
    /// <summary>
    /// Callback for a finished connection attempt; nErrCode carries the result.
    /// </summary>
    internal delegate void DeleOnConnected(int nErrCode, BaseSession session);
}
