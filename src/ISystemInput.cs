/*
 * Input endpoint that tags this manager as MT_RTSP_CLIENT sending toward MT_NSM, and passes each
 * response, event and media object straight to the owning BaseMan's matching handler.
 */
using CommonLib;
using CommonLib.IManager;

namespace DllRtspClientMan
{
    internal class ISystemInput : IManInput
    {
        public ISystemInput(BaseMan baseMan)
        {
            this.m_nManType = MAN_TYPE.MT_RTSP_CLIENT;
            this.m_nDestManType = MAN_TYPE.MT_NSM;
            this.m_BaseMan = baseMan;
        }

        public override int OnResponse(RequestObj ResObj)
        {
            return this.m_BaseMan.OnResponse(ResObj);
        }

        public override int OnEvent(EventObj EvtObj)
        {
            return this.m_BaseMan.OnEvent(EvtObj);
        }

        public override int OnMedia(MediaObj MedObj)
        {
            return this.m_BaseMan.OnMedia(MedObj);
        }
    }
}
