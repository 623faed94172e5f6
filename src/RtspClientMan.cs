/*
 * Receives media requests for the RTSP client side and turns them into camera sessions. The
 * constructor registers an input toward MT_NSM and creates a SessionCenter wired to this class's
 * OnEvent. Request sends RT_MEDIA_OPEN to SessionCenter.AddSession and RT_MEDIA_CLOSE to
 * TeardownSession. OnEvent passes ET_MEDIA_OPENED events that sessions raise on to MT_NSM.
 */
using System.Collections.Generic;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;

namespace DllRtspClientMan
{
    public class RtspClientMan : BaseMan
    {
        private SessionCenter m_SessCenter;

        public RtspClientMan()
        {
            this.m_nManType = MAN_TYPE.MT_RTSP_CLIENT;
            IManInput _input = new ISystemInput(this);
            this.AddInput(_input);
            // Sessions report through this delegate, so every session event reaches OnEvent below.
            this.m_SessCenter = new SessionCenter(new DeleOnEvent(this.OnEvent));
        }

        ~RtspClientMan()
        {
            this.Release();
        }

        public void Release()
        {
            this.StopService();
        }

        /// <summary>
        /// Only the status flag changes; Request opens and closes sessions without checking it.
        /// </summary>
        public override int StartService()
        {
            this.m_nStatus = SERVICE_STATUS.SS_RUN;
            return 0;
        }

        public override int StopService()
        {
            this.m_nStatus = SERVICE_STATUS.SS_STOP;
            return 0;
        }

        public override int AcceptInput(IManInput Input)
        {
            // One sink for each accepted input, aimed at that input's manager type.
            IManInputSink _sink = new ISystemInputSink(this, Input.ManType);
            this.AddInputSink(_sink);
            _sink.AcceptInput(Input);
            return 0;
        }

        public override int Request(ref RequestObj ReqObj)
        {
            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.RT_MEDIA_OPEN:
                    return this.Req_MediaOpen(ReqObj);
                case REQ_TYPE.RT_MEDIA_CLOSE:
                    return this.Req_MediaClose(ReqObj);
                // Any other command is ignored and 0 is returned.
                default:
                    return 0;
            }
        }

        public override int OnResponseEx(RequestObj ResObj)
        {
            return 0;
        }

        public override int OnResponse(RequestObj ResObj)
        {
            return 0;
        }

        public override int OnEvent(EventObj EvtObj)
        {
            // Other event types are dropped; 0 is returned either way.
            if (EvtObj.m_nCommand == EVENT_TYPE.ET_MEDIA_OPENED)
                this.OnEventEx(EvtObj, new List<MAN_TYPE>() { MAN_TYPE.MT_NSM });
            return 0;
        }

        private int Req_MediaOpen(RequestObj ReqObj)
        {
            this.m_SessCenter.AddSession(ReqObj);
            return 0;
        }

        private int Req_MediaClose(RequestObj ReqObj)
        {
            // m_lstData[0] must be a MediaReq; its media id picks the session to tear down.
            this.m_SessCenter.TeardownSession(((MediaReq)ReqObj.m_lstData[0]).m_nMediaID);
            return 0;
        }

        private int Res_MediaOpen(RequestObj ResObj)
        {
            return this.OnResponseEx(ResObj);
        }
    }
}
