using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Camera;
using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using CommonLib.IManager;

namespace DllRtspClientMan.Tests
{
    /// <summary>
    /// The NSM manager's input: keeps the events that reach it.
    /// </summary>
    internal class NsmInput : IManInput
    {
        /// <summary>
        /// A blocking queue lets OnEvent, on whatever thread the manager calls it, hand events to a
        /// test thread waiting in NextEvent.
        /// </summary>
        public BlockingCollection<EventObj> m_Events = new BlockingCollection<EventObj>();

        public NsmInput()
        {
            this.m_nManType = MAN_TYPE.MT_NSM;
        }

        public override int OnEvent(EventObj EvtObj)
        {
            this.m_Events.Add(EvtObj);
            return 0;
        }
    }

    /// <summary>
    /// Joins RtspClientMan as the host does, against a camera stand-in on its own loopback
    /// address, with user admin and password secret.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public CameraServer Camera;
        public RtspClientMan Man = new RtspClientMan();
        public NsmInput Input = new NsmInput();
        private string m_strAddress;

        public Host(string address)
        {
            this.m_strAddress = address;
            this.StartCamera();
            this.Man.StartService();
            this.Man.AcceptInput(this.Input);
        }

        public void StartCamera()
        {
            this.Camera = new CameraServer(this.m_strAddress, "admin", "secret");
            this.Camera.Start();
        }

        /// <summary>
        /// Agent id 77 and session id 9 are fixed, and the tests expect both back in the opened
        /// event; the request is returned so a caller can compare its session id. With withChannel,
        /// a BaseChannel goes ahead of the camera in the data list.
        /// </summary>
        public RequestObj Open(uint mediaID, uint profile, bool withChannel = false)
        {
            MediaReq mediaReq = new MediaReq();
            mediaReq.m_nMediaID = mediaID;
            mediaReq.m_nProfile = profile;
            mediaReq.m_nAgentMID = 77;
            BaseComponent camera = new BaseComponent();
            camera.NetInfo.m_strIP = this.m_strAddress;
            camera.NetInfo.m_strID = "admin";
            camera.NetInfo.m_strPassword = "secret";
            RequestObj req = new RequestObj();
            req.m_nCommand = REQ_TYPE.RT_MEDIA_OPEN;
            req.m_nSessID = 9;
            req.m_lstData.Add(mediaReq);
            req.m_lstData.Add(new BaseData());
            if (withChannel)
                req.m_lstData.Add(new BaseChannel());
            req.m_lstData.Add(camera);
            this.Input.Request(ref req);
            return req;
        }

        /// <summary>
        /// Only the media id is filled in, so the profile is 0; the manager has to find the stream
        /// by its id alone.
        /// </summary>
        public void Close(uint mediaID)
        {
            MediaReq mediaReq = new MediaReq();
            mediaReq.m_nMediaID = mediaID;
            RequestObj req = new RequestObj();
            req.m_nCommand = REQ_TYPE.RT_MEDIA_CLOSE;
            req.m_lstData.Add(mediaReq);
            this.Input.Request(ref req);
        }

        /// <summary>
        /// TryTake leaves evt null when nothing arrives in time, so a test asserts Null to prove
        /// that no event came.
        /// </summary>
        public EventObj NextEvent(int nMilliseconds = 10000)
        {
            EventObj evt;
            this.Input.m_Events.TryTake(out evt, nMilliseconds);
            return evt;
        }

        public List<CameraRequest> Seen(string method)
        {
            // Requests returns a copy, so filtering it does not race the camera's connection
            // threads adding to the list.
            return this.Camera.Requests.Where(r => r.Method == method).ToList();
        }

        /// <summary>
        /// Polls every 50 ms and tests the condition once before the first sleep; with 3000 ms it
        /// gives up after about 60 checks.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int nMilliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > nMilliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            this.Man.Release();
            this.Camera.Stop();
        }
    }
}
