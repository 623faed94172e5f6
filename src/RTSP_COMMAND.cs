/*
 * RTSP methods in the order NextState steps through; names become method words.
 */
namespace DllRtspClientMan
{
    internal enum RTSP_COMMAND
    {
        OPTIONS,
        DESCRIBE,
        SETUP,
        PLAY,
        GET_PARAMETER,
        PAUSE,
        SET_PARAMETER,
        TEARDOWN,
    }
}
