// Stand-in for the host's CommonLib library, which can't be had: a device's channel.

namespace CommonLib.Channels
{
    /// <summary>
    /// One channel of a device; a request may carry it before the device itself.
    /// </summary>
    public class BaseChannel : BaseData
    {
        public override DATA_TYPE DataType
        {
            get
            {
                return DATA_TYPE.DT_CHANNEL;
            }
        }
    }
}
