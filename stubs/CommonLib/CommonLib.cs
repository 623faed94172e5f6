// Stand-in for the host's CommonLib library, which can't be had: the enums, the request, event
// and media objects and the data items that the plug-in reads, with only the members it uses.
using System.Collections.Generic;
using System.Text;

namespace CommonLib
{
    public enum MAN_TYPE
    {
        MT_NSM,
        MT_RTSP_CLIENT,
    }

    public enum SERVICE_STATUS
    {
        SS_STOP,
        SS_RUN,
    }

    public enum REQ_TYPE
    {
        RT_MEDIA_OPEN,
        RT_MEDIA_CLOSE,
    }

    public enum EVENT_TYPE
    {
        ET_MEDIA_OPENED,
    }

    public enum ADDRESS_TYPE
    {
        AT_IP,
    }

    public enum DATA_TYPE
    {
        DT_NONE,
        DT_COMPONENT,
        DT_CHANNEL,
    }

    public enum STREAM_TYPE
    {
    }

    /// <summary>
    /// Base of every item in a request's or event's data list; DataType tells which item it is.
    /// </summary>
    public class BaseData
    {
        public virtual DATA_TYPE DataType
        {
            get
            {
                return DATA_TYPE.DT_NONE;
            }
        }
    }

    /// <summary>
    /// A request from one manager to another.
    /// </summary>
    public class RequestObj
    {
        public REQ_TYPE m_nCommand;
        public List<BaseData> m_lstData = new List<BaseData>();
        public uint m_nSessID;
    }

    /// <summary>
    /// An event from one manager to another.
    /// </summary>
    public class EventObj
    {
        public EVENT_TYPE m_nCommand;
        public int m_nParam;
        public List<BaseData> m_lstData = new List<BaseData>();
        public uint m_nSessID;

        public EventObj(EVENT_TYPE nCommand)
        {
            this.m_nCommand = nCommand;
        }
    }

    /// <summary>
    /// Media handed between managers; the plug-in only passes it through.
    /// </summary>
    public class MediaObj
    {
    }

    /// <summary>
    /// Stand-in for the stored-password cipher. The host's cipher can't be had and is not
    /// guessed: here the stored password is its plain UTF-8 bytes, given back as they are.
    /// </summary>
    public class StrongPW
    {
        public byte[] GetByte(string strPW)
        {
            return Encoding.UTF8.GetBytes(strPW);
        }

        public string DecryptPW(byte[] btPW)
        {
            return Encoding.UTF8.GetString(btPW);
        }
    }
}
