// Stand-in for an IP camera, a device that is not rebuilt: it answers RTSP on <address>:554
// with a digest login, a stream description for each profile, SETUP, PLAY, GET_PARAMETER and
// TEARDOWN. It sends no media.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Camera
{
    /// <summary>
    /// One request as the camera read it, with the session id of its connection.
    /// </summary>
    public class CameraRequest
    {
        public string Method;
        public string Uri;
        public bool Authorised;
        public string Text;
        public int Session;
    }

    public class CameraServer
    {
        private const string Realm = "CameraStandIn";
        private string m_strAddress;
        private string m_strUser;
        private string m_strPassword;
        private TcpListener m_Listener;
        private List<TcpClient> m_lstClient = new List<TcpClient>();
        private List<CameraRequest> m_lstRequest = new List<CameraRequest>();
        private int m_nConnections;

        /// <summary>
        /// When set, each reply goes out in separate writes, split after its first line and after
        /// its headers, as a camera's TCP segments may arrive.
        /// </summary>
        public bool SplitReplies;

        public CameraServer(string address, string user, string password)
        {
            this.m_strAddress = address;
            this.m_strUser = user;
            this.m_strPassword = password;
        }

        /// <summary>
        /// Connections accepted since Start.
        /// </summary>
        public int Connections
        {
            get
            {
                return this.m_nConnections;
            }
        }

        /// <summary>
        /// Connections still open.
        /// </summary>
        public int OpenConnections
        {
            get
            {
                lock (this.m_lstClient)
                    return this.m_lstClient.Count;
            }
        }

        /// <summary>
        /// A copy of the requests read so far, in order.
        /// </summary>
        public List<CameraRequest> Requests
        {
            get
            {
                lock (this.m_lstRequest)
                    return new List<CameraRequest>(this.m_lstRequest);
            }
        }

        public static string Group(int nProfile)
        {
            return "239.0." + (nProfile / 256 % 256) + "." + (nProfile % 256);
        }

        public static int VideoPort(int nProfile)
        {
            return 5000 + 4 * nProfile;
        }

        public static int AudioPort(int nProfile)
        {
            return VideoPort(nProfile) + 2;
        }

        public void Start()
        {
            this.m_Listener = new TcpListener(IPAddress.Parse(this.m_strAddress), 554);
            this.m_Listener.Start();
            Task.Run(this.Accept);
        }

        public void Stop()
        {
            this.m_Listener.Stop();
            lock (this.m_lstClient)
            {
                foreach (TcpClient client in this.m_lstClient)
                    client.Close();
            }
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await this.m_Listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (this.m_lstClient)
                    this.m_lstClient.Add(client);
                ++this.m_nConnections;
                _ = Task.Run(() => this.Serve(client));
            }
        }

        /// <summary>
        /// Answers one connection's requests until TEARDOWN or until it closes.
        /// </summary>
        private async Task Serve(TcpClient client)
        {
            string strNonce = null;
            int nSession = Random.Shared.Next(10000000, 99999999);
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string strLine;
                while ((strLine = await reader.ReadLineAsync()) != null)
                {
                    if (strLine == "")
                        continue;
                    StringBuilder text = new StringBuilder(strLine + "\r\n");
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string strHeader;
                    while (!string.IsNullOrEmpty(strHeader = await reader.ReadLineAsync()))
                    {
                        text.Append(strHeader + "\r\n");
                        int nColon = strHeader.IndexOf(':');
                        if (nColon > 0)
                            headers[strHeader.Substring(0, nColon).Trim()] = strHeader.Substring(nColon + 1).Trim();
                    }
                    string[] parts = strLine.Split(' ');
                    CameraRequest request = new CameraRequest();
                    request.Method = parts[0];
                    request.Uri = parts.Length > 1 ? parts[1] : "";
                    request.Text = text.ToString();
                    request.Session = nSession;
                    string strAuth;
                    request.Authorised = strNonce != null && headers.TryGetValue("Authorization", out strAuth) && this.IsValid(strAuth, request.Method, strNonce);
                    lock (this.m_lstRequest)
                        this.m_lstRequest.Add(request);
                    Console.WriteLine("camera: {0} {1} {2}", request.Method, request.Uri, request.Authorised ? "authorised" : "refused");
                    string strCSeq;
                    headers.TryGetValue("CSeq", out strCSeq);
                    string strReply;
                    if (!request.Authorised)
                    {
                        strNonce = Guid.NewGuid().ToString("N");
                        strReply = Reply("401 Unauthorized", strCSeq, "WWW-Authenticate: Digest realm=\"" + Realm + "\", nonce=\"" + strNonce + "\"\r\n", "");
                    }
                    else
                        strReply = this.Answer(request, headers, strCSeq, nSession);
                    string[] pieces = { strReply };
                    if (this.SplitReplies)
                    {
                        int nLineEnd = strReply.IndexOf("\r\n") + 2, nHeaderEnd = strReply.IndexOf("\r\n\r\n") + 4;
                        pieces = new[] { strReply.Substring(0, nLineEnd), strReply.Substring(nLineEnd, nHeaderEnd - nLineEnd), strReply.Substring(nHeaderEnd) };
                    }
                    foreach (string strPiece in pieces)
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(strPiece);
                        await stream.WriteAsync(bytes, 0, bytes.Length);
                        if (this.SplitReplies)
                            await Task.Delay(100);
                    }
                    if (request.Authorised && request.Method == "TEARDOWN")
                        break;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (this.m_lstClient)
                    this.m_lstClient.Remove(client);
                client.Close();
            }
        }

        private string Answer(CameraRequest request, Dictionary<string, string> headers, string strCSeq, int nSession)
        {
            string strSession = "Session: " + nSession + "\r\n";
            switch (request.Method)
            {
                case "OPTIONS":
                    return Reply("200 OK", strCSeq, "Public: OPTIONS, DESCRIBE, SETUP, PLAY, GET_PARAMETER, TEARDOWN\r\n", "");
                case "DESCRIBE":
                    Match match = Regex.Match(request.Uri, "^rtsp://" + Regex.Escape(this.m_strAddress) + "/multicast/profile(\\d{1,4})/media\\.smp$");
                    if (!match.Success)
                        return Reply("404 Not Found", strCSeq, "", "");
                    int nProfile = int.Parse(match.Groups[1].Value);
                    string strSdp = "v=0\r\n" + "o=- " + nSession + " 1 IN IP4 " + this.m_strAddress + "\r\n" + "s=Camera stand-in\r\n" + "c=IN IP4 " + Group(nProfile) + "/16\r\n" + "t=0 0\r\n" + "a=control:*\r\n" + "m=video " + VideoPort(nProfile) + " RTP/AVP 96\r\n" + "a=control:" + request.Uri + "/trackID=1\r\n" + "m=audio " + AudioPort(nProfile) + " RTP/AVP 0\r\n" + "a=control:" + request.Uri + "/trackID=2\r\n";
                    return Reply("200 OK", strCSeq, "Content-Type: application/sdp\r\nContent-Length: " + strSdp.Length + "\r\n", strSdp);
                case "SETUP":
                    string strTransport;
                    headers.TryGetValue("Transport", out strTransport);
                    return Reply("200 OK", strCSeq, "Session: " + nSession + ";timeout=60\r\nTransport: " + strTransport + "\r\n", "");
                case "PLAY":
                case "GET_PARAMETER":
                case "TEARDOWN":
                    return Reply("200 OK", strCSeq, strSession, "");
                default:
                    return Reply("405 Method Not Allowed", strCSeq, "", "");
            }
        }

        private static string Reply(string strStatus, string strCSeq, string strHeaders, string strBody)
        {
            return "RTSP/1.0 " + strStatus + "\r\nCSeq: " + strCSeq + "\r\n" + strHeaders + "\r\n" + strBody;
        }

        /// <summary>
        /// A digest header is valid when its response is MD5(MD5(user:realm:password):nonce:
        /// MD5(method:uri)) for the uri that it names and the nonce last given.
        /// </summary>
        private bool IsValid(string strAuth, string strMethod, string strNonce)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (Match match in Regex.Matches(strAuth, "(\\w+)=\"([^\"]*)\""))
                fields[match.Groups[1].Value] = match.Groups[2].Value;
            string strUri = fields.GetValueOrDefault("uri");
            return strAuth.StartsWith("Digest ") && strUri != null && fields.GetValueOrDefault("username") == this.m_strUser && fields.GetValueOrDefault("realm") == Realm && fields.GetValueOrDefault("nonce") == strNonce && fields.GetValueOrDefault("response") == MD5Hex(MD5Hex(this.m_strUser + ":" + Realm + ":" + this.m_strPassword) + ":" + strNonce + ":" + MD5Hex(strMethod + ":" + strUri));
        }

        private static string MD5Hex(string str)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(str)));
        }
    }
}
