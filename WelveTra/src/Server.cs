/*
 * Plain data record for one server: names, addresses, per-protocol support flags, the wg_port and
 * wg_public values and two TCP port strings, all held as public fields with no behavior.
 */
using System.Text.Json.Serialization;

namespace WelveTra 
{
    public class Server
    {
        public string name;
        public string city;
        public string country;
        public string ip;
        public string hostname;
        public string ipv6_prefix;
        public bool protocols_https_proxy;
        public bool protocols_ikev2;
        public bool protocols_l2tp;
        public bool protocols_naive_proxy;
        public bool protocols_openvpn;
        public bool protocols_openvpn2;
        public bool protocols_ss2;
        public bool protocols_wg;
        public int wg_port;
        public string wg_public;
        public string tcp_port1;
        public string tcp_port2;
    }
}
