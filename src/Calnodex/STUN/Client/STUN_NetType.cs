/*
 * The kind of network path a STUN test finds between this host and the internet, as STUN_Result
 * reports it.
 */
namespace Calnodex.STUN.Client
{
    public enum STUN_NetType
    {
        /// <summary>
        /// UDP does not get through at all.
        /// </summary>
        UdpBlocked,
        /// <summary>
        /// No NAT: the public address is the host's own.
        /// </summary>
        OpenInternet,
        /// <summary>
        /// No NAT, but a firewall lets in only answers from the address and port written to.
        /// </summary>
        SymmetricUdpFirewall,
        /// <summary>
        /// NAT that lets any host send to the mapped port.
        /// </summary>
        FullCone,
        /// <summary>
        /// NAT that lets in only hosts written to before.
        /// </summary>
        RestrictedCone,
        /// <summary>
        /// NAT that lets in only the address and port written to before.
        /// </summary>
        PortRestrictedCone,
        /// <summary>
        /// NAT that maps each destination to a new public port.
        /// </summary>
        Symmetric
    }
}
