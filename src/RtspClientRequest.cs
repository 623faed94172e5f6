/*
 * Builds RTSP request text and parses RTSP responses for one camera stream. It steps through
 * OPTIONS, DESCRIBE, one SETUP per media stream, PLAY and then repeated GET_PARAMETER. The caller
 * must alternate: GenerateRtspString produces the request for the current command, and
 * ParseResponse reads the reply. ParseResponse advances the command on a 200, collects channels
 * from a DESCRIBE reply's SDP, stores the digest realm and nonce from a challenge and the session
 * id, and raises CSeq. Each method word is the RTSP_COMMAND member name, and once a challenge is
 * seen, every request carries a digest Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using CommonLib;

namespace DllRtspClientMan
{
    internal class RtspClientRequest
    {
        /// <summary>
        /// Current step; also the method word written into each request line and into the digest
        /// hash.
        /// </summary>
        private RTSP_COMMAND command;
        public List<RtspChannel> channelList;
        /// <summary>
        /// CSeq of the next request; starts at 1 and rises by one after each parsed response, not
        /// after each send.
        /// </summary>
        private uint nSeq;
        private string strNonce;
        private string strRealm;
        private uint resCode;
        private string strRtspAddress;
        private ushort nRtspPort;
        /// <summary>
        /// Base stream URL, used in every request line except SETUP and as the digest uri of every
        /// request.
        /// </summary>
        private string strUrl;
        private string strUserAgent;
        /// <summary>
        /// Session id from the last Session header; 0 means none yet and leaves the Session header
        /// out.
        /// </summary>
        private uint nSession;
        private string strUserName;
        /// <summary>
        /// Stored password form; GenerateMD5Auth passes it through StrongPW before hashing.
        /// </summary>
        private string strPassword;
        /// <summary>
        /// Set by the first WWW-Authenticate header and never cleared, so all later requests carry
        /// Authorization.
        /// </summary>
        private bool bAuthorization;
        /// <summary>
        /// Index into channelList of the stream the next SETUP targets.
        /// </summary>
        public ushort setupedChannelIndex;

        public RTSP_COMMAND Command
        {
            get
            {
                return this.command;
            }
            set
            {
                this.command = value;
            }
        }

        public RtspClientRequest(string address, ushort profile, string username, string pwd)
        {
            this.command = RTSP_COMMAND.OPTIONS;
            this.nSeq = 1U;
            this.strUserAgent = "ALREDOR MediaGateway";
            this.strRtspAddress = address;
            this.nRtspPort = (ushort)554;
            this.strUserName = username;
            this.strPassword = pwd;
            this.strUrl = "rtsp://" + address + "/multicast/profile" + profile.ToString() + "/media.smp";
            this.channelList = new List<RtspChannel>();
            this.setupedChannelIndex = (ushort)0;
            this.nSession = 0U;
        }

        public RtspClientRequest(string address, ushort port, ushort profile, string username, string pwd)
        {
            this.command = RTSP_COMMAND.OPTIONS;
            this.nSeq = 1U;
            this.strUserAgent = "ALREDOR MediaGateway";
            this.strRtspAddress = address;
            this.nRtspPort = port;
            this.strUserName = username;
            this.strPassword = pwd;
            this.strUrl = "rtsp://" + address + ":" + port.ToString() + "/multicast/profile" + profile.ToString() + "/media.smp";
            this.channelList = new List<RtspChannel>();
            this.setupedChannelIndex = (ushort)0;
            this.nSession = 0U;
        }

        /// <summary>
        /// Reads one whole response line by line. It acts only on the status line and the
        /// WWW-Authenticate and Session headers, and raises CSeq once at the end whatever the
        /// outcome.
        /// </summary>
        public void ParseResponse(string rtspRes)
        {
            // Splitting on either character leaves an empty entry between each CR and LF; the
            // check below skips those.
            string[] strLines = rtspRes.Split("\r\n".ToCharArray());
            foreach (string s in strLines)
            {
                if (s != "")
                {
                    // E.g. the status line RTSP/1.0 200 OK gives the fields RTSP/1.0, 200 and OK.
                    string[] strFields = s.Split(new char[] { ':', ' ', ';' });
                    if (strFields[0] == "RTSP/1.0")
                    {
                        uint code;
                        if (strFields.Length < 2 || !uint.TryParse(strFields[1], out code))
                            continue;
                        this.resCode = code;
                        // A non-200 code, such as a 401 challenge, leaves the command unchanged.
                        // The same request is then sent again, now with the header built from the
                        // challenge.
                        if (this.resCode == 200U)
                        {
                            // The SDP is in DESCRIBE's body, so channels are filled before the
                            // state moves on to SETUP.
                            if (this.Command == RTSP_COMMAND.DESCRIBE)
                                this.SdpParse(rtspRes);
                            if (this.Command == RTSP_COMMAND.SETUP)
                            {
                                // One SETUP per channel. With two channels, the first 200 moves
                                // the index from 0 to 1 and the second moves the state to PLAY.
                                // With no channels, Count - 1 is -1, so the first 200 advances at
                                // once.
                                if (this.setupedChannelIndex >= this.channelList.Count - 1)
                                    this.NextState();
                                else
                                    ++this.setupedChannelIndex;
                            }
                            else if (this.Command != RTSP_COMMAND.GET_PARAMETER)
                                this.NextState();
                        }
                    }
                    else if (strFields[0] == "WWW-Authenticate")
                    {
                        // The flag is set even when realm or nonce is absent; the earlier values,
                        // or null, are then used.
                        this.bAuthorization = true;
                        // Realm and nonce are read from the whole line up to their closing quote, as
                        // a realm often holds spaces and colons.
                        if (s.IndexOf("realm=\"") != -1)
                            this.strRealm = s.Substring(s.IndexOf("realm=\"") + 7).Split('"')[0];
                        if (s.IndexOf("nonce=\"") != -1)
                            this.strNonce = s.Substring(s.IndexOf("nonce=\"") + 7).Split('"')[0];
                    }
                    else if (strFields[0] == "Session")
                    {
                        uint session;
                        // Session: 12345;timeout=60 splits into Session, an empty field from the
                        // space after the colon, 12345 and timeout=60, so the id is field 2. A
                        // non-numeric or oversize id keeps the earlier value.
                        if (strFields.Length > 2 && uint.TryParse(strFields[2], out session))
                            this.nSession = session;
                    }
                }
            }
            // Raised on every parsed response, so a request resent after a 401 carries a new CSeq.
            this.IncreaseSeqNum();
        }

        /// <summary>
        /// Collects at most one video and one audio channel. Each gets the connection address seen
        /// so far, its m= port and its a=control value. They are appended to channelList video
        /// first, which sets the SETUP order.
        /// </summary>
        public void SdpParse(string rtspRes)
        {
            // Header lines are included, but they match none of the prefixes below.
            string[] strLines = rtspRes.Split(new char[] { '\n', '\r' });
            string strConnectionAddress = null;
            // Which media the next a=control belongs to: 0 none, 1 video, 2 audio.
            int nLastMedia = 0;
            RtspChannel videoChannel = null;
            RtspChannel audioChannel = null;
            foreach (string str in strLines)
            {
                str.Replace("\r", "");
                if (str != "")
                {
                    string[] strFields = str.Split(' ');
                    // c=IN IP4 addr/ttl yields addr. A c= line reaches only channels whose m= line
                    // comes after it.
                    if (strFields[0].IndexOf("c=IN") != -1 && strFields.Length > 2 && strFields[1] == "IP4")
                    {
                        strConnectionAddress = strFields[2].Split('/')[0];
                    }
                    else if (strFields[0].IndexOf("m=video") != -1)
                    {
                        ushort videoPort;
                        // m=video 5000 RTP/AVP 96 gives port 5000; a missing or out-of-range port
                        // skips the stream.
                        if (strFields.Length > 1 && ushort.TryParse(strFields[1], out videoPort))
                        {
                            videoChannel = new RtspChannel();
                            videoChannel.channelType = RTSP_CHANNEL_TYPE.RTSP_VIDEO;
                            videoChannel.portNumber = videoPort;
                            videoChannel.ipAddress = strConnectionAddress;
                            nLastMedia = 1;
                        }
                    }
                    else if (strFields[0].IndexOf("m=audio") != -1)
                    {
                        ushort audioPort;
                        if (strFields.Length > 1 && ushort.TryParse(strFields[1], out audioPort))
                        {
                            audioChannel = new RtspChannel();
                            audioChannel.channelType = RTSP_CHANNEL_TYPE.RTSP_AUDIO;
                            audioChannel.portNumber = audioPort;
                            audioChannel.ipAddress = strConnectionAddress;
                            nLastMedia = 2;
                        }
                    }
                    else if (strFields[0].IndexOf("a=control:") != -1)
                    {
                        // Only the first a=control after an m= line is taken, and ones before any
                        // m= line are ignored. The value is used as given as the SETUP request
                        // URI.
                        if (nLastMedia == 1)
                        {
                            videoChannel.uri = strFields[0].Replace("a=control:", "");
                            nLastMedia = 0;
                        }
                        else if (nLastMedia == 2)
                        {
                            audioChannel.uri = strFields[0].Replace("a=control:", "");
                            nLastMedia = 0;
                        }
                    }
                }
            }
            // A later m= line of the same type replaces an earlier one, so only the last of each
            // kind is kept.
            if (videoChannel != null)
                this.channelList.Add(videoChannel);
            if (audioChannel != null)
                this.channelList.Add(audioChannel);
        }

        /// <summary>
        /// Relies on the enum order: PLAY steps to GET_PARAMETER and stays there, so PAUSE and
        /// SET_PARAMETER are never reached this way. TEARDOWN is set only by setTeardown.
        /// </summary>
        public void NextState()
        {
            if (this.command == RTSP_COMMAND.GET_PARAMETER || this.command == RTSP_COMMAND.TEARDOWN)
                return;
            ++this.command;
        }

        /// <summary>
        /// GET_PARAMETER and TEARDOWN share one builder; the method word still differs because it
        /// comes from the command name.
        /// </summary>
        public string GenerateRtspString()
        {
            switch (this.command)
            {
                case RTSP_COMMAND.OPTIONS:
                    return this.GetOptionsString();
                case RTSP_COMMAND.DESCRIBE:
                    return this.GetDescribeString();
                case RTSP_COMMAND.SETUP:
                    return this.GetSetupString();
                case RTSP_COMMAND.PLAY:
                    return this.GetPlayString();
                case RTSP_COMMAND.GET_PARAMETER:
                case RTSP_COMMAND.TEARDOWN:
                    return this.GetParameterString();
                default:
                    return "";
            }
        }

        public string GetOptionsString()
        {
            // Convert.ToString on the enum gives its member name, so OPTIONS is sent as the
            // method; renaming a member changes the wire text.
            string strRtspString = Convert.ToString(this.command) + " " + this.strUrl + " RTSP/1.0\r\n";
            string str = strRtspString + "CSeq: " + Convert.ToString(this.nSeq) + "\r\n";
            // Each builder writes the digest header the same way, with the base URL as uri.
            if (this.bAuthorization)
                str = str + "Authorization: Digest username=\"" + this.strUserName + "\", realm=\"" + this.strRealm + "\", nonce=\"" + this.strNonce + "\", uri=\"" + this.strUrl + "\", response=\"" + this.GenerateMD5Auth() + "\"\r\n";
            string strRtspString1 = str + "User-Agent: " + this.strUserAgent + "\r\n";
            return strRtspString1 + "\r\n";
        }

        public string GetDescribeString()
        {
            string strRtspString = Convert.ToString(this.command) + " " + this.strUrl + " RTSP/1.0\r\n";
            string str1 = strRtspString + "CSeq: " + Convert.ToString(this.nSeq) + "\r\n";
            if (this.bAuthorization)
                str1 = str1 + "Authorization: Digest username=\"" + this.strUserName + "\", realm=\"" + this.strRealm + "\", nonce=\"" + this.strNonce + "\", uri=\"" + this.strUrl + "\", response=\"" + this.GenerateMD5Auth() + "\"\r\n";
            string str2 = str1 + "User-Agent: " + this.strUserAgent + "\r\n";
            // Requests the SDP that ParseResponse hands to SdpParse.
            string strRtspString1 = str2 + "Accept: " + "application/sdp" + "\r\n";
            return strRtspString1 + "\r\n";
        }

        public string GetSetupString()
        {
            // Returns an empty string when no channel is left, for instance when the DESCRIBE
            // reply had no usable m= line.
            if (this.setupedChannelIndex >= this.channelList.Count)
                return "";
            // The request line uses the channel's control URI, not the base URL.
            string strRtspString = Convert.ToString(this.command) + " " + this.channelList[this.setupedChannelIndex].uri + " RTSP/1.0\r\n";
            string str1 = strRtspString + "CSeq: " + Convert.ToString(this.nSeq) + "\r\n";
            if (this.bAuthorization)
                str1 = str1 + "Authorization: Digest username=\"" + this.strUserName + "\", realm=\"" + this.strRealm + "\", nonce=\"" + this.strNonce + "\", uri=\"" + this.strUrl + "\", response=\"" + this.GenerateMD5Auth() + "\"\r\n";
            string str2 = str1 + "User-Agent: " + this.strUserAgent + "\r\n";
            int nPort = this.channelList[this.setupedChannelIndex].portNumber;
            // The port pair is RTP and RTCP: port 5000 gives client_port=5000-5001. nPort is an
            // int, so 65535 gives 65535-65536 without wrapping.
            string strRtspString1 = str2 + "Transport: RTP/AVP;multicast;client_port=" + Convert.ToString(nPort) + "-" + Convert.ToString(nPort + 1) + "\r\n";
            // The first SETUP has no session yet; later ones reuse the id from the first reply.
            if (this.nSession != 0U)
                strRtspString1 = strRtspString1 + "Session:" + Convert.ToString(this.nSession) + ";timeout=60\r\n";
            return strRtspString1 + "\r\n";
        }

        public string GetPlayString()
        {
            string strRtspString = Convert.ToString(this.command) + " " + this.strUrl + " RTSP/1.0\r\n";
            string str1 = strRtspString + "CSeq: " + Convert.ToString(this.nSeq) + "\r\n";
            if (this.bAuthorization)
                str1 = str1 + "Authorization: Digest username=\"" + this.strUserName + "\", realm=\"" + this.strRealm + "\", nonce=\"" + this.strNonce + "\", uri=\"" + this.strUrl + "\", response=\"" + this.GenerateMD5Auth() + "\"\r\n";
            string str2 = str1 + "User-Agent: " + this.strUserAgent + "\r\n";
            if (this.nSession != 0U)
                str2 = str2 + "Session:" + Convert.ToString(this.nSession) + "\r\n";
            // Plays from the start of the stream with no end point.
            string strRtspString1 = str2 + "Range: npt=0.000-\r\n";
            return strRtspString1 + "\r\n";
        }

        public string GetParameterString()
        {
            string strRtspString = Convert.ToString(this.command) + " " + this.strUrl + " RTSP/1.0\r\n";
            string str1 = strRtspString + "CSeq: " + Convert.ToString(this.nSeq) + "\r\n";
            if (this.bAuthorization)
                str1 = str1 + "Authorization: Digest username=\"" + this.strUserName + "\", realm=\"" + this.strRealm + "\", nonce=\"" + this.strNonce + "\", uri=\"" + this.strUrl + "\", response=\"" + this.GenerateMD5Auth() + "\"\r\n";
            string str2 = str1 + "User-Agent: " + this.strUserAgent + "\r\n";
            if (this.nSession != 0U)
                str2 = str2 + "Session:" + Convert.ToString(this.nSession) + "\r\n";
            return str2 + "\r\n";
        }

        public void setTeardown()
        {
            // Overrides whatever step the request is in; NextState never moves off TEARDOWN.
            this.command = RTSP_COMMAND.TEARDOWN;
        }

        /// <summary>
        /// Digest response without qop: MD5(MD5(user:realm:password):nonce:MD5(method:uri)), in
        /// lowercase hex. The password is what StrongPW returns from the stored value. The method
        /// is the current command name, so the hash is rebuilt for each request.
        /// </summary>
        public string GenerateMD5Auth()
        {
            StrongPW strongPw = new StrongPW();
            string str = strongPw.DecryptPW(strongPw.GetByte(this.strPassword));
            return RtspClientRequest.EncodeMD5(RtspClientRequest.EncodeMD5(this.strUserName + ":" + this.strRealm + ":" + str) + ":" + this.strNonce + ":" + RtspClientRequest.EncodeMD5(this.command.ToString() + ":" + this.strUrl));
        }

        /// <summary>
        /// Hashes ASCII bytes, so any non-ASCII character becomes '?' before hashing; the result is
        /// 32 lowercase hex characters.
        /// </summary>
        public static string EncodeMD5(string str)
        {
            StringBuilder stringBuilder = new StringBuilder();
            byte[] bytes = Encoding.ASCII.GetBytes(str);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(bytes);
            for (int index = 0; index < hash.Length; ++index)
                stringBuilder.Append(hash[index].ToString("X2"));
            md5.Dispose();
            return stringBuilder.ToString().ToLower();
        }

        public void IncreaseSeqNum()
        {
            ++this.nSeq;
        }
    }
}
