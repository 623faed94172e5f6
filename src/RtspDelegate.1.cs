using NetworkLib;

namespace DllRtspClientMan
{
    /// <summary>
    /// Callback raised when a session's connection closes.
    /// </summary>
    internal delegate void DeleOnDisConnected(BaseSession session);
}
