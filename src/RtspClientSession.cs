/*
 * Runs one RTSP control connection to a camera for one media request. Once connected, it creates
 * an RtspClientRequest and sends its first request. IsDoneRecvPacket frames each response and
 * OnReceived passes it on to be parsed and answered with the next request, until the state reaches
 * GET_PARAMETER. It then reports the multicast addresses and ports once through D_OnEvent and
 * starts a 5-second timer that resends GET_PARAMETER. TearDown stops the timer and sends TEARDOWN;
 * OnDisConnected stops the timer and reports the session to D_OnDisConnected.
 */
using System;
using System.Text;
using System.Threading;
using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using CommonLib.IManager;
using LogLib;
using NetworkLib;

namespace DllRtspClientMan
{
    internal class RtspClientSession : BaseSession
    {
        private DeleOnEvent D_OnEvent;
        private DeleOnDisConnected D_OnDisConnected;
        private RtspClientRequest rtspClientReq;
        /// <summary>
        /// Holds the request's profile value, the same source as profileNum; SessionCenter matches
        /// sessions on it.
        /// </summary>
        private uint videoUID;
        private uint agentMID;
        /// <summary>
        /// Key SessionCenter uses to find and remove this session.
        /// </summary>
        private uint mediaID;
        private ushort profileNum;
        /// <summary>
        /// Session id of the incoming request, copied onto the opened event so it can be routed
        /// back.
        /// </summary>
        private uint tcpSessID;
        private string userId;
        private string password;
        private Timer getParamTimer;
        /// <summary>
        /// Set after the first multicast report, so later GET_PARAMETER replies start no second
        /// timer.
        /// </summary>
        private bool timerStart;

        /// <summary>
        /// Expects m_lstData[0] to be the MediaReq and the component at index 2, or at index 3 when
        /// index 2 holds a channel.
        /// </summary>
        public RtspClientSession(DeleOnEvent _OnEvent, DeleOnDisConnected _OnDisConnected, RequestObj ReqObj)
        {
            MediaReq mediaReq = null;
            BaseComponent baseComponent = null;
            if (ReqObj.m_lstData[2].DataType == DATA_TYPE.DT_COMPONENT)
            {
                mediaReq = (MediaReq)ReqObj.m_lstData[0];
                baseComponent = (BaseComponent)ReqObj.m_lstData[2];
            }
            else
            {
                mediaReq = (MediaReq)ReqObj.m_lstData[0];
                BaseChannel baseChannel = (BaseChannel)ReqObj.m_lstData[2];
                baseComponent = (BaseComponent)ReqObj.m_lstData[3];
            }
            this.D_OnEvent = _OnEvent;
            this.D_OnDisConnected = _OnDisConnected;
            this.videoUID = mediaReq.m_nProfile;
            this.userId = baseComponent.NetInfo.m_strID;
            this.password = baseComponent.NetInfo.m_strPassword;
            this.agentMID = mediaReq.m_nAgentMID;
            this.mediaID = mediaReq.m_nMediaID;
            this.tcpSessID = ReqObj.m_nSessID;
            // Truncated to 16 bits for the stream URL; videoUID keeps the full value.
            this.profileNum = (ushort)mediaReq.m_nProfile;
            LogManager.OutputDebugString(2, this, string.Format("[REQ2] RTSPOPEN AgentMID({0}), VideoUID({1}), MediaUID({2}), Profile({3})", this.agentMID, this.videoUID, this.mediaID, this.profileNum));
        }

        protected override bool IsDoneRecvPacket(RecvPacket packet)
        {
            if (packet.RecvLength == 0)
                return false;
            // A read counts as complete once it holds the blank line that ends the headers and
            // then as many body bytes as Content-Length gives, so a response that arrives in
            // pieces is parsed only when whole.
            string str = Encoding.ASCII.GetString(packet.Buffer, 0, packet.RecvLength);
            int nHeaderEnd = str.IndexOf("\r\n\r\n");
            if (nHeaderEnd == -1)
                return false;
            int nContentLength = 0;
            foreach (string strLine in str.Substring(0, nHeaderEnd).Split("\r\n"))
            {
                // Substring(15) skips the header name; int.TryParse accepts the leading space and
                // yields 0 on failure.
                if (strLine.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(strLine.Substring(15), out nContentLength);
            }
            // E.g. a blank line at index 100 and a Content-Length of 200 need at least 304 bytes;
            // a missing or unreadable length counts as 0.
            if (packet.RecvLength >= nHeaderEnd + 4 + nContentLength)
            {
                // All bytes received so far are taken as this one response.
                packet.PacketLength = packet.RecvLength;
                return true;
            }
            return false;
        }

        public override void OnConnected(int nErrCode, object state)
        {
            // Makes a fresh request object for each connection, so each connect starts at OPTIONS
            // with CSeq 1. It always uses the port-554 URL form.
            this.rtspClientReq = new RtspClientRequest(this.m_strAddress, this.profileNum, this.userId, this.password);
            this.Request();
        }

        public override void OnDisConnected()
        {
            if (this.getParamTimer != null)
            {
                AutoResetEvent autoResetEvent = new AutoResetEvent(false);
                // Waits up to 5 seconds for any callback already running, so none fires after the
                // disconnect. A timer that TearDown already disposed signals nothing, so it is not
                // waited on.
                if (this.getParamTimer.Dispose(autoResetEvent))
                    autoResetEvent.WaitOne(5000, false);
                autoResetEvent.Close();
            }
            // Lets SessionCenter remove, close and dispose this session.
            this.D_OnDisConnected(this);
        }

        /// <summary>
        /// Sends whatever the current command yields. It is called on connect, after each response,
        /// on each timer tick and from TearDown.
        /// </summary>
        public int Request()
        {
            string rtspString = this.rtspClientReq.GenerateRtspString();
            LogManager.OutputDebugString(4, this, "[INFO] RTSP Req From MediaGateway\r\n" + rtspString);
            byte[] bytes = Encoding.ASCII.GetBytes(rtspString);
            SendPacket _packet = new SendPacket(this.m_Sock, bytes);
            this.BeginSend(_packet, true);
            return 0;
        }

        public override void OnReceived(RecvPacket packet)
        {
            // IsDoneRecvPacket set PacketLength to the whole received length.
            string str = Encoding.ASCII.GetString(packet.Buffer, 0, packet.PacketLength);
            LogManager.OutputDebugString(4, this, "[INFO] RTSP Res From cam\r\n" + str);
            this.ParseResponse(str);
        }

        public void ParseResponse(string rtspRes)
        {
            this.rtspClientReq.ParseResponse(rtspRes);
            // GET_PARAMETER is reached only after PLAY succeeds. The first GET_PARAMETER goes out
            // on the timer's first tick 5 seconds later, not here.
            if (this.rtspClientReq.Command == RTSP_COMMAND.GET_PARAMETER)
            {
                if (this.timerStart)
                    return;
                // Due time and period are both 5000 ms; the callback runs on a thread-pool thread.
                this.getParamTimer = new Timer(new TimerCallback(this.OnTimer_SendGetParameter), this, 5000, 5000);
                if (this.getParamTimer == null)
                    return;
                this.SendMulticastInfo();
            }
            else
            {
                // No request follows a TEARDOWN reply.
                if (this.rtspClientReq.Command == RTSP_COMMAND.TEARDOWN)
                    return;
                // Sends either the next step or, after a non-200 reply, the same step again.
                this.Request();
            }
        }

        /// <summary>
        /// Disposes the keep-alive timer and waits up to 5 seconds for a running callback before
        /// switching to TEARDOWN, so a tick does not send GET_PARAMETER after it.
        /// </summary>
        public void TearDown()
        {
            if (this.getParamTimer != null)
            {
                AutoResetEvent autoResetEvent = new AutoResetEvent(false);
                // The field keeps the disposed timer, which OnDisConnected later finds and
                // disposes again.
                this.getParamTimer.Dispose(autoResetEvent);
                autoResetEvent.WaitOne(5000, false);
                autoResetEvent.Close();
            }
            LogManager.OutputDebugString(2, this, string.Format("[REQ2] TEARDOWN AgentMID({0}), VideoUID({1}), MediaUID({2}), Profile({3})", this.agentMID, this.videoUID, this.mediaID, this.profileNum));
            this.rtspClientReq.setTeardown();
            this.Request();
        }

        /// <summary>
        /// Reports the opened stream once: the video channel supplies the multicast IP and first
        /// port, the audio channel the second port. With no channels, those fields keep their
        /// defaults. D_OnEvent is RtspClientMan.OnEvent, which forwards this event to MT_NSM.
        /// </summary>
        public void SendMulticastInfo()
        {
            EventObj evtObj = new EventObj(EVENT_TYPE.ET_MEDIA_OPENED);
            MulticastInfo multicastInfo = new MulticastInfo();
            multicastInfo.Uuid = Guid.Empty;
            multicastInfo.m_nProfile = this.videoUID;
            multicastInfo.m_nMediaID = this.mediaID;
            if (this.rtspClientReq.channelList.Count != 0)
            {
                foreach (RtspChannel rtspChannel in this.rtspClientReq.channelList)
                {
                    if (rtspChannel.channelType == RTSP_CHANNEL_TYPE.RTSP_VIDEO)
                    {
                        multicastInfo.m_nMulticastPort = rtspChannel.portNumber;
                        multicastInfo.m_strMulticastIP = rtspChannel.ipAddress;
                    }
                    if (rtspChannel.channelType == RTSP_CHANNEL_TYPE.RTSP_AUDIO)
                        multicastInfo.m_nMulticastPort2 = rtspChannel.portNumber;
                }
            }
            // Carries the agent id in the event's parameter and the incoming request's session id
            // for routing.
            evtObj.m_nParam = (int)this.agentMID;
            evtObj.m_lstData.Add(multicastInfo);
            evtObj.m_nSessID = this.tcpSessID;
            this.D_OnEvent(evtObj);
            this.timerStart = true;
        }

        /// <summary>
        /// Resends the current command, which is GET_PARAMETER while streaming, as a keep-alive.
        /// CSeq rises only when a reply is parsed.
        /// </summary>
        private void OnTimer_SendGetParameter(object state)
        {
            this.Request();
        }

        public override void OnSent(SendPacket packet)
        {
        }

        public override void OnBlockSendBuffer()
        {
        }

        public void DisConnect()
        {
            // Closes the socket; SessionCenter.DeleteSession calls this before disposing the
            // session.
            this.Close();
        }

        private int SendEx(SendPacket packet)
        {
            return 0;
        }

        public int SendPacket(byte[] btPacket)
        {
            return 0;
        }

        /// <summary>
        /// The getter passes through ushort, so only the low 16 bits of m_nSessType come back:
        /// 0x10002 returns 2.
        /// </summary>
        public STREAM_TYPE nSessType
        {
            get
            {
                return (STREAM_TYPE)(ushort)this.m_nSessType;
            }
            set
            {
                this.m_nSessType = (uint)value;
            }
        }

        public uint nVideoUID
        {
            get
            {
                return this.videoUID;
            }
        }

        public uint nMediaID
        {
            get
            {
                return this.mediaID;
            }
        }
    }
}
