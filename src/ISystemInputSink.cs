/*
 * Sink made for each accepted input: it records this manager and that input's manager type, and
 * forwards each Request to the owning BaseMan's Request.
 */
using CommonLib;
using CommonLib.IManager;

namespace DllRtspClientMan
{
    public class ISystemInputSink : IManInputSink
    {
        public ISystemInputSink(BaseMan baseMan, MAN_TYPE nDestManType)
        {
            this.m_nManType = MAN_TYPE.MT_RTSP_CLIENT;
            this.m_nDestManType = nDestManType;
            this.m_BaseMan = baseMan;
        }

        ~ISystemInputSink()
        {
        }

        public override int Request(ref RequestObj ReqObj)
        {
            return this.m_BaseMan.Request(ref ReqObj);
        }
    }
}
