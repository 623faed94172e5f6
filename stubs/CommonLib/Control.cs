// Stand-in for the host's CommonLib library, which can't be had: the media request, the device
// (component) with its network details, and the multicast details reported back.
using System;

namespace CommonLib.Control
{
    /// <summary>
    /// Which media to open: media id, camera profile and the requesting agent.
    /// </summary>
    public class MediaReq : BaseData
    {
        public uint m_nMediaID;
        public uint m_nProfile;
        public uint m_nAgentMID;
    }

    /// <summary>
    /// Network details of a device: its address and login.
    /// </summary>
    public class NetInfo
    {
        public string m_strIP;
        public string m_strID;
        public string m_strPassword;

        public string GetAddress(ADDRESS_TYPE nAddrType)
        {
            return this.m_strIP;
        }
    }

    /// <summary>
    /// A device, such as a camera.
    /// </summary>
    public class BaseComponent : BaseData
    {
        public NetInfo NetInfo = new NetInfo();

        public override DATA_TYPE DataType
        {
            get
            {
                return DATA_TYPE.DT_COMPONENT;
            }
        }
    }

    /// <summary>
    /// Where an opened media is multicast: group address, video and audio ports.
    /// </summary>
    public class MulticastInfo : BaseData
    {
        public Guid Uuid;
        public uint m_nProfile;
        public uint m_nMediaID;
        public string m_strMulticastIP;
        public ushort m_nMulticastPort;
        public ushort m_nMulticastPort2;
    }
}
