/*
 * Keeps the list of live RTSP sessions, guarded by a lock on the list itself. A media-open request
 * starts a new session connected to the component's IP on port 554, unless one with the same
 * address, port and profile already exists. A media-close tears down the session with that media
 * id and removes it. Sessions call OnDisConnected to be removed, and their events go straight to
 * the delegate given at construction.
 */
using System.Collections.Generic;
using System.Threading;
using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using CommonLib.IManager;
using NetworkLib;

namespace DllRtspClientMan
{
    internal class SessionCenter
    {
        private List<BaseSession> m_lstSession = new List<BaseSession>();
        private NetClientMan m_ClientMan;
        private DeleOnEvent D_OnEvent;

        public SessionCenter(DeleOnEvent _OnEvent)
        {
            // The client manager is started here and stopped only in the finalizer.
            this.m_ClientMan = new NetClientMan();
            this.m_ClientMan.Start();
            this.D_OnEvent = _OnEvent;
        }

        ~SessionCenter()
        {
            this.m_ClientMan.Stop();
        }

        /// <summary>
        /// Uses the same m_lstData layout as the RtspClientSession constructor. A second open for
        /// the same camera address and profile is dropped, with no new session and no event.
        /// </summary>
        public void AddSession(RequestObj ReqObj)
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
            BaseSession session = this.GetSession(baseComponent.NetInfo.GetAddress(ADDRESS_TYPE.AT_IP), 554, mediaReq.m_nProfile);
            if (session != null)
                return;
            BaseSession _session = new RtspClientSession(this.D_OnEvent, new DeleOnDisConnected(this.OnDisConnected), ReqObj);
            ((RtspClientSession)_session).Connect(baseComponent.NetInfo.GetAddress(ADDRESS_TYPE.AT_IP), 554, null);
            this.AddSession(_session);
        }

        /// <summary>
        /// TearDown runs first so the TEARDOWN request is handed to the socket before DeleteSession
        /// closes and disposes it; an unknown id does nothing.
        /// </summary>
        public void TeardownSession(uint mediaID)
        {
            BaseSession session = this.GetSession(mediaID);
            if (session == null)
                return;
            ((RtspClientSession)session).TearDown();
            this.DeleteSession(mediaID);
        }

        public void OnConnected(int nErrCode, BaseSession session)
        {
        }

        public void OnDisConnected(BaseSession session)
        {
            // Removal is by media id, so the session's media id is passed.
            this.DeleteSession(((RtspClientSession)session).nMediaID);
        }

        /// <summary>
        /// Enters with lockTaken and exits in finally only if the lock was taken; the same pattern
        /// guards every list access here.
        /// </summary>
        public void AddSession(BaseSession session)
        {
            object lstSession = this.m_lstSession;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lstSession, ref lockTaken);
                this.m_lstSession.Add(session);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lstSession);
            }
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip the next entry. Each RtspClientSession with the
        /// id is removed, closed and disposed while the lock is held; only the exact type matches,
        /// not subclasses.
        /// </summary>
        public void DeleteSession(uint mediaID)
        {
            object lstSession = this.m_lstSession;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lstSession, ref lockTaken);
                for (int index = this.m_lstSession.Count - 1; index >= 0; --index)
                {
                    BaseSession baseSession = this.m_lstSession[index];
                    if (baseSession.GetType() == typeof(RtspClientSession) && ((RtspClientSession)baseSession).nMediaID == mediaID)
                    {
                        this.m_lstSession.RemoveAt(index);
                        ((RtspClientSession)baseSession).DisConnect();
                        baseSession.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lstSession);
            }
        }

        /// <summary>
        /// Returns the first match; returning inside the loop still releases the lock through
        /// finally. Each entry is cast to RtspClientSession.
        /// </summary>
        public BaseSession GetSession(uint nMediaID)
        {
            object lstSession = this.m_lstSession;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lstSession, ref lockTaken);
                foreach (BaseSession baseSession1 in this.m_lstSession)
                {
                    if (((RtspClientSession)baseSession1).nMediaID == nMediaID)
                        return baseSession1;
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lstSession);
            }
            return null;
        }

        /// <summary>
        /// Matches profile, address and port together; AddSession always passes port 554.
        /// </summary>
        public BaseSession GetSession(string ipAddress, int port, uint nVideoUID)
        {
            object lstSession = this.m_lstSession;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lstSession, ref lockTaken);
                foreach (BaseSession baseSession1 in this.m_lstSession)
                {
                    if (((RtspClientSession)baseSession1).nVideoUID == nVideoUID && ((RtspClientSession)baseSession1).strAddress == ipAddress && ((RtspClientSession)baseSession1).nPort == port)
                        return baseSession1;
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lstSession);
            }
            return null;
        }
    }
}
