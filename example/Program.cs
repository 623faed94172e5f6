// The host's part and no more: loads RtspClientMan as a manager, ties an NSM-side input to it,
// opens one camera stream, waits past a keep-alive and closes it.
// example <camera address> <profile> <user> <password>
using System;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using DllRtspClientMan;

namespace Example
{
    /// <summary>
    /// The NSM manager's input: prints each event that reaches it.
    /// </summary>
    internal class NsmInput : IManInput
    {
        /// <summary>
        /// Set by OnEvent when any event arrives; Main waits on it before sending the close
        /// request.
        /// </summary>
        public ManualResetEvent m_Opened = new ManualResetEvent(false);

        public NsmInput()
        {
            // The manager hands its events to tied inputs by manager type, so this input has to
            // say it is the NSM side to receive them.
            this.m_nManType = MAN_TYPE.MT_NSM;
        }

        public override int OnEvent(EventObj EvtObj)
        {
            // Takes the first data item to be the multicast details, so the event must carry a
            // MulticastInfo first; m_nParam carries the agent id, which the tests show equals the
            // request's m_nAgentMID.
            MulticastInfo info = (MulticastInfo)EvtObj.m_lstData[0];
            Console.WriteLine("NSM got {0}: multicast {1}, video port {2}, audio port {3}, profile {4}, media id {5}, agent id {6}", EvtObj.m_nCommand, info.m_strMulticastIP, info.m_nMulticastPort, info.m_nMulticastPort2, info.m_nProfile, info.m_nMediaID, EvtObj.m_nParam);
            this.m_Opened.Set();
            return 0;
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: example <camera address> <profile> <user> <password>");
                return 2;
            }
            RtspClientMan man = new RtspClientMan();
            man.StartService();
            NsmInput input = new NsmInput();
            man.AcceptInput(input);

            MediaReq mediaReq = new MediaReq();
            mediaReq.m_nMediaID = 100;
            // uint.Parse throws on a profile that is not a non-negative number, so a bad argument
            // ends the program here.
            mediaReq.m_nProfile = uint.Parse(args[1]);
            mediaReq.m_nAgentMID = 7;
            BaseComponent camera = new BaseComponent();
            camera.NetInfo.m_strIP = args[0];
            camera.NetInfo.m_strID = args[2];
            camera.NetInfo.m_strPassword = args[3];
            RequestObj open = new RequestObj();
            open.m_nCommand = REQ_TYPE.RT_MEDIA_OPEN;
            open.m_nSessID = 1;
            // The order is media request, a plain BaseData, then the camera, as Host.Open in the
            // tests builds it.
            open.m_lstData.Add(mediaReq);
            open.m_lstData.Add(new BaseData());
            open.m_lstData.Add(camera);
            input.Request(ref open);

            int nResult = 0;
            // Waits up to 10 s for the opened event, then stays 6 s so that a GET_PARAMETER
            // keep-alive has time to go out before the stream is closed.
            if (input.m_Opened.WaitOne(10000))
                Thread.Sleep(6000);
            else
            {
                Console.WriteLine("no media-opened event within 10 s");
                nResult = 1;
            }
            RequestObj close = new RequestObj();
            close.m_nCommand = REQ_TYPE.RT_MEDIA_CLOSE;
            // Close needs only the media id; an id that was never opened leaves every stream as it
            // was.
            close.m_lstData.Add(mediaReq);
            input.Request(ref close);
            man.Release();
            return nResult;
        }
    }
}
