/*
 * Exercises RtspClientRequest as a loop. Each test calls GenerateRtspString for the next request,
 * checks it, then hands ParseResponse a canned reply that decides which command comes next. Shared
 * constants hold the base URL and a DESCRIBE reply whose SDP body has one multicast connection
 * line and two media lines. Helpers make a fresh request per test, build a bare 200 reply, and
 * compute MD5 hex so the expected Digest answer is derived independently of the class.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using DllRtspClientMan;
using Xunit;

namespace DllRtspClientMan.Tests
{
    /// <summary>
    /// The request rules that every open rests on.
    /// </summary>
    public class RtspClientRequestTests
    {
        private const string Url = "rtsp://127.0.0.1/multicast/profile2/media.smp";
        /// <summary>
        /// The session-level control line comes before the first m= line, and a track control
        /// follows each m= line; the tests expect each channel to take its own track control.
        /// </summary>
        private const string Sdp = "RTSP/1.0 200 OK\r\nCSeq: 2\r\nContent-Type: application/sdp\r\n\r\n" +
            "v=0\r\nc=IN IP4 239.1.2.3/16\r\na=control:rtsp://127.0.0.1/session-level\r\n" +
            "m=video 6000 RTP/AVP 96\r\na=control:" + Url + "/track1\r\n" +
            "m=audio 6010 RTP/AVP 0\r\na=control:" + Url + "/track2\r\n";

        private static RtspClientRequest NewRequest()
        {
            return new RtspClientRequest("127.0.0.1", 2, "admin", "secret");
        }

        private static string Ok(string strHeaders = "")
        {
            // The CSeq here is always 1, whatever request is being answered.
            return "RTSP/1.0 200 OK\r\nCSeq: 1\r\n" + strHeaders + "\r\n";
        }

        private static string FirstLine(RtspClientRequest req)
        {
            return req.GenerateRtspString().Split("\r\n")[0];
        }

        private static string MD5Hex(string str)
        {
            // Lowercase hex matches the form that the Digest response field is compared against.
            return Convert.ToHexStringLower(MD5.HashData(Encoding.ASCII.GetBytes(str)));
        }

        [Fact]
        public void OkStepsThroughSetupPerChannelToPlayThenStaysAtGetParameterWithRisingCSeq()
        {
            RtspClientRequest req = NewRequest();
            string[] expected =
            {
                "OPTIONS " + Url, "DESCRIBE " + Url, "SETUP " + Url + "/track1", "SETUP " + Url + "/track2",
                "PLAY " + Url, "GET_PARAMETER " + Url, "GET_PARAMETER " + Url,
            };
            for (int i = 0; i < expected.Length; ++i)
            {
                string strRequest = req.GenerateRtspString();
                Assert.StartsWith(expected[i] + " RTSP/1.0\r\n", strRequest);
                Assert.Contains("\r\nCSeq: " + (i + 1) + "\r\n", strRequest);
                // Reply index 1 answers DESCRIBE, so it carries the SDP. Its two media lines
                // produce the two SETUPs before PLAY.
                req.ParseResponse(i == 1 ? Sdp : Ok());
            }
        }

        [Fact]
        public void ChallengeKeepsTheCommandAndEveryLaterRequestCarriesTheDigest()
        {
            RtspClientRequest req = NewRequest();
            Assert.DoesNotContain("Authorization", req.GenerateRtspString());
            // After this challenge the next request is OPTIONS again, not DESCRIBE.
            req.ParseResponse("RTSP/1.0 401 Unauthorized\r\nCSeq: 1\r\nWWW-Authenticate: Digest realm=\"IP Camera:1\", nonce=\"abc123\"\r\n\r\n");
            foreach (string strMethod in new[] { "OPTIONS", "DESCRIBE" })
            {
                string strRequest = req.GenerateRtspString();
                Assert.StartsWith(strMethod + " ", strRequest);
                // The expected value is MD5(HA1:nonce:HA2), where HA1 = MD5(user:realm:password)
                // and HA2 = MD5(method:uri). The uri is the base URL for both methods.
                string strResponse = MD5Hex(MD5Hex("admin:IP Camera:1:secret") + ":abc123:" + MD5Hex(strMethod + ":" + Url));
                Assert.Contains("Authorization: Digest username=\"admin\", realm=\"IP Camera:1\", nonce=\"abc123\", uri=\"" + Url + "\", response=\"" + strResponse + "\"\r\n", strRequest);
                req.ParseResponse(Ok());
            }
        }

        [Fact]
        public void SessionIdIsReadAndSentAndANonNumericOneIgnored()
        {
            RtspClientRequest req = NewRequest();
            req.ParseResponse(Ok());
            req.ParseResponse(Sdp);
            // The SETUP reply carries a non-numeric id, so no Session header follows.
            req.ParseResponse(Ok("Session: abcdef;timeout=60\r\n"));
            Assert.DoesNotContain("Session", req.GenerateRtspString());
            req.ParseResponse(Ok("Session: 12345678;timeout=60\r\n"));
            Assert.Equal("PLAY " + Url + " RTSP/1.0", FirstLine(req));
            // The header is written with no space after the colon.
            Assert.Contains("\r\nSession:12345678\r\n", req.GenerateRtspString());
        }

        [Fact]
        public void SdpGivesTheAddressPortsAndControlOfEachMediaLineAndSetupAsksForThePortPair()
        {
            RtspClientRequest req = NewRequest();
            req.ParseResponse(Ok());
            req.ParseResponse(Sdp);
            Assert.Equal(2, req.channelList.Count);
            Assert.Equal(RTSP_CHANNEL_TYPE.RTSP_VIDEO, req.channelList[0].channelType);
            Assert.Equal("239.1.2.3", req.channelList[0].ipAddress);
            Assert.Equal(6000, req.channelList[0].portNumber);
            Assert.Equal(Url + "/track1", req.channelList[0].uri);
            Assert.Equal(RTSP_CHANNEL_TYPE.RTSP_AUDIO, req.channelList[1].channelType);
            Assert.Equal(6010, req.channelList[1].portNumber);
            Assert.Equal(Url + "/track2", req.channelList[1].uri);
            // The pair is the media port and the port after it (6000 gives 6000-6001). It is
            // multicast because the c= address is the multicast group.
            Assert.Contains("Transport: RTP/AVP;multicast;client_port=6000-6001\r\n", req.GenerateRtspString());
            req.ParseResponse(Ok());
            Assert.Contains("client_port=6010-6011\r\n", req.GenerateRtspString());
        }
    }
}
