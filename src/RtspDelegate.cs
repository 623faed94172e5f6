using CommonLib;
using NetworkLib;

namespace DllRtspClientMan
{
    /// <summary>
    /// Callback for a finished connection attempt; nErrCode carries the result.
    /// </summary>
    internal delegate void DeleOnConnected(int nErrCode, BaseSession session);

    /// <summary>
    /// Callback raised when a session's connection closes.
    /// </summary>
    internal delegate void DeleOnDisConnected(BaseSession session);

    /// <summary>
    /// Callback that hands an event from a session to the owning manager.
    /// </summary>
    internal delegate int DeleOnEvent(EventObj EvtObj);
}
