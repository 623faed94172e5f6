using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Camera;
using CommonLib;
using CommonLib.Control;
using Xunit;

namespace DllRtspClientMan.Tests
{
    public class OpenJobTests
    {
        [Theory]
        [InlineData("127.0.0.2", false)]
        [InlineData("127.0.0.8", true)]
        public void OpenLogsInAndReportsTheMulticastGroupAndPortsToNsm(string address, bool splitReplies)
        {
            using Host host = new Host(address);
            host.Camera.SplitReplies = splitReplies;
            RequestObj req = host.Open(11, 3);
            EventObj evt = host.NextEvent();
            Assert.Equal(EVENT_TYPE.ET_MEDIA_OPENED, evt.m_nCommand);
            Assert.Equal(77, evt.m_nParam);
            Assert.Equal(req.m_nSessID, evt.m_nSessID);
            // Assert.Single also proves that the event carries nothing but the multicast details.
            MulticastInfo info = (MulticastInfo)Assert.Single(evt.m_lstData);
            Assert.Equal(CameraServer.Group(3), info.m_strMulticastIP);
            Assert.Equal(CameraServer.VideoPort(3), info.m_nMulticastPort);
            Assert.Equal(CameraServer.AudioPort(3), info.m_nMulticastPort2);
            Assert.Equal(3U, info.m_nProfile);
            Assert.Equal(11U, info.m_nMediaID);

            List<CameraRequest> seen = host.Camera.Requests;
            // The first OPTIONS is refused because the connection has no nonce yet, so the client
            // repeats it with digest credentials; then there is one SETUP per track, video first
            // and then audio.
            Assert.Equal(new[] { "OPTIONS", "OPTIONS", "DESCRIBE", "SETUP", "SETUP", "PLAY" }, seen.Select(r => r.Method));
            Assert.Equal(new[] { false, true, true, true, true, true }, seen.Select(r => r.Authorised));
            int nVideo = CameraServer.VideoPort(3), nAudio = CameraServer.AudioPort(3);
            // Each SETUP asks for the track's port and the one after it, here 5012-5013 for video
            // and 5014-5015 for audio.
            Assert.Contains("client_port=" + nVideo + "-" + (nVideo + 1) + "\r\n", seen[3].Text);
            Assert.Contains("client_port=" + nAudio + "-" + (nAudio + 1) + "\r\n", seen[4].Text);
            // The audio SETUP must carry the session id that the camera gave in its reply to the
            // video SETUP.
            Assert.Contains("Session:" + seen[4].Session + ";", seen[4].Text);
        }
    }

    public class ChannelLayoutJobTests
    {
        [Fact]
        public void LayoutWithAChannelOpensAndASecondOpenOfTheSameProfileIsDropped()
        {
            using Host host = new Host("127.0.0.3");
            host.Open(21, 1, true);
            EventObj evt = host.NextEvent();
            Assert.Equal(21U, ((MulticastInfo)evt.m_lstData[0]).m_nMediaID);
            // A second media id on the same profile gets no opened event within 1 s, and the
            // camera sees no second connection.
            host.Open(22, 1);
            Assert.Null(host.NextEvent(1000));
            Assert.Equal(1, host.Camera.Connections);
        }
    }

    public class KeepAliveJobTests
    {
        [Fact]
        public void GetParameterWithTheSessionReachesTheCameraWithinSevenSeconds()
        {
            using Host host = new Host("127.0.0.4");
            host.Open(31, 1);
            Assert.NotNull(host.NextEvent());
            // The keep-alive must reach the camera within 7 s of the open.
            Assert.True(Host.WaitFor(() => host.Seen("GET_PARAMETER").Count > 0, 7000));
            CameraRequest keepAlive = host.Seen("GET_PARAMETER")[0];
            Assert.True(keepAlive.Authorised);
            Assert.Contains("Session:" + keepAlive.Session + "\r\n", keepAlive.Text);
        }
    }

    public class CloseJobTests
    {
        [Fact]
        public void CloseSendsTeardownAndEndsTheConnectionAndAnUnknownMediaIdChangesNothing()
        {
            using Host host = new Host("127.0.0.5");
            host.Open(41, 1);
            Assert.NotNull(host.NextEvent());
            // An unknown media id causes no TEARDOWN within 300 ms and leaves the camera's
            // connection open.
            host.Close(99);
            Thread.Sleep(300);
            Assert.Empty(host.Seen("TEARDOWN"));
            Assert.Equal(1, host.Camera.OpenConnections);
            host.Close(41);
            Assert.True(Host.WaitFor(() => host.Camera.OpenConnections == 0, 3000));
            CameraRequest teardown = Assert.Single(host.Seen("TEARDOWN"));
            Assert.True(teardown.Authorised);
            Assert.Contains("Session:" + teardown.Session + "\r\n", teardown.Text);
        }
    }

    public class EventJobTests
    {
        [Fact]
        public void OnlyMediaOpenedEventsReachTheNsmSide()
        {
            using Host host = new Host("127.0.0.6");
            // A value outside the enum's one named member stands for any event other than media
            // opened; it must not be forwarded.
            host.Man.OnEvent(new EventObj((EVENT_TYPE)1));
            Assert.Null(host.NextEvent(200));
            host.Man.OnEvent(new EventObj(EVENT_TYPE.ET_MEDIA_OPENED));
            Assert.NotNull(host.NextEvent(200));
        }
    }

    public class DroppedConnectionJobTests
    {
        [Fact]
        public void AfterTheCameraDropsTheConnectionTheSameProfileOpensAgain()
        {
            using Host host = new Host("127.0.0.7");
            host.Open(51, 2);
            Assert.NotNull(host.NextEvent());
            // Stopping closes the manager's connection from the camera side.
            host.Camera.Stop();
            Assert.True(Host.WaitFor(() => host.Camera.OpenConnections == 0, 3000));
            // The pause gives the manager time to notice the drop before the same profile is
            // opened again.
            Thread.Sleep(500);
            // StartCamera makes a new CameraServer, so the later checks see only requests made
            // after the restart.
            host.StartCamera();
            host.Open(51, 2);
            Assert.NotNull(host.NextEvent());
        }
    }
}
