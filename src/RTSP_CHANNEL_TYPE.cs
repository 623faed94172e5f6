/*
 * Marks whether a parsed SDP media stream is video or audio.
 */
namespace DllRtspClientMan
{
    internal enum RTSP_CHANNEL_TYPE
    {
        RTSP_VIDEO,
        RTSP_AUDIO,
    }
}
