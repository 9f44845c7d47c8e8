/*
 * Holds the outcome of a STUN check: the network type and the public endpoint seen from outside.
 * Both are set once by the constructor and exposed through read-only properties. The endpoint is
 * stored as given and may be null.
 */
using System.Net;

namespace Calnodex.STUN.Client
{
    /// <summary>
    /// 表示stun结果信息，确定会返回的通讯类型
    /// </summary>
    public class STUN_Result
    {
        private System.Net.IPEndPoint _pPublicEndPoint = null;
        private STUN_NetType _NetType = STUN_NetType.OpenInternet;
        public STUN_Result(STUN_NetType netType, System.Net.IPEndPoint publicEndPoint)
        {
            _NetType = netType;
            _pPublicEndPoint = publicEndPoint;
        }
        /// <summary>
        /// nattype
        /// </summary>
        public STUN_NetType NetType
        {
            get { return _NetType; }
        }
        /// <summary>
        /// 通讯端点
        /// </summary>
        public System.Net.IPEndPoint PublicEndPoint
        {
            get { return _pPublicEndPoint; }
        }




    }
}
