/*
 * One SDP media stream: type, multicast address, port and control URI for SETUP.
 */
namespace DllRtspClientMan
{
    internal class RtspChannel
    {
        public RTSP_CHANNEL_TYPE channelType;
        public string ipAddress;
        public ushort portNumber;
        public string uri;

        public RtspChannel()
        {
        }
    }
}
