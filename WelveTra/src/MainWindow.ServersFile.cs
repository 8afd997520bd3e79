/*
 * Loads VPN server records from a JSON file into a cached list, derives display locations from
 * them, and fills the location combo box with the locations that support the requested protocol.
 * ReadServersFile parses the "servers" array only while ServerList is empty and builds each Server
 * with its protocol flags and up to two TCP ports, logging and skipping any item that fails.
 * AllLocationList is then built from the sorted servers, and LocationList is filtered from it and
 * bound to LocationCB. The selected entry is matched by hostname when one is set, otherwise by
 * country_code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelveTra;

namespace WelveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loads ServerList from servers_path only while it is empty, builds AllLocationList only
        /// while LocationList is empty, then filters by protocol (0 OpenVPN, 1 IKE, 2 WireGuard, 3
        /// SS2) and preselects an entry.
        /// </summary>
        private void ReadServersFile(int protocol)
        {
            log.LogWrite("Reading servers file");

            // Later calls reuse the cached servers. A missing file or a null parse leaves
            // ServerList empty, so the location step below is also skipped.
            if (ServerList.Count == 0)
            {
                log.LogWrite("No servers in the list, reading from file");

                if (File.Exists(servers_path))
                {
                    using (StreamReader r = new StreamReader(servers_path))
                    {
                        // Because data is dynamic, each property read on an item is resolved at
                        // runtime, and a missing or mistyped property throws inside the per-item
                        // try.
                        dynamic data = JsonConvert.DeserializeObject(r.ReadToEnd());

                        if (data != null)
                        {
                            // A fresh list is assigned, so only servers from this parse are kept.
                            ServerList = new List<Server>();

                            foreach (var item in data["servers"])
                            {
                                try
                                {
                                    Server server = new Server();
                                    server.city = item.city.ToString();
                                    server.country = item.country.ToString();
                                    server.name = item.name.ToString();
                                    server.hostname = item.hostname.ToString();
                                    server.ip = item.ip.ToString();
                                    server.ipv6_prefix = item.ipv6_prefix.ToString();
                                    server.wg_public = item.wg_public.ToString();
                                    // wg_port is taken without ToString, so the JSON value is
                                    // converted at runtime to the field's type and throws if it
                                    // cannot be.
                                    server.wg_port = item.wg_port;

                                    // The protocols object is serialized back to text and parsed
                                    // as a string-to-bool map. Keys not tested below are ignored,
                                    // and a flag whose key is absent keeps its default.
                                    Dictionary<string, bool> protocols = JsonConvert.DeserializeObject<Dictionary<string, bool>>(item.protocols.ToString());

                                    foreach (var prot in protocols)
                                    {
                                        if (prot.Key == "https_proxy")
                                        {
                                            server.protocols_https_proxy = prot.Value;
                                        }

                                        if (prot.Key == "ikev2")
                                        {
                                            server.protocols_ikev2 = prot.Value;
                                        }

                                        if (prot.Key == "l2tp")
                                        {
                                            server.protocols_l2tp = prot.Value;
                                        }

                                        if (prot.Key == "openvpn")
                                        {
                                            server.protocols_openvpn = prot.Value;
                                        }

                                        if (prot.Key == "openvpn2")
                                        {
                                            server.protocols_openvpn2 = prot.Value;
                                        }

                                        if (prot.Key == "ss2")
                                        {
                                            server.protocols_ss2 = prot.Value;
                                        }

                                        if (prot.Key == "wg")
                                        {
                                            server.protocols_wg = prot.Value;
                                        }

                                        if (prot.Key == "naive_proxy")
                                        {
                                            server.protocols_naive_proxy = prot.Value;
                                        }
                                    }

                                    // ct counts the ports seen so that only the first two are
                                    // stored. For example, [443, 8443, 9000] sets tcp_port1 to 443
                                    // and tcp_port2 to 8443 and drops 9000, while a single port
                                    // leaves tcp_port2 unset.
                                    int ct = 0;

                                    foreach (var port in item["cipher_tcp_ports"])
                                    {
                                        if (ct == 0) { server.tcp_port1 = port; }
                                        else if (ct == 1) { server.tcp_port2 = port; }

                                        ct++;
                                    }

                                    // The server is added only after every field has been read, so
                                    // an exception on any field leaves no partly filled entry in
                                    // the list.
                                    ServerList.Add(server);
                                }
                                catch (Exception ex)
                                {
                                    log.LogWrite("Error reading server item: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }

            // The count covers servers read during this call or cached from an earlier one.
            log.LogWrite($"Finished processing servers: {ServerList.Count} servers loaded");

            // LocationList is checked, not AllLocationList, so a protocol filter that matched
            // nothing makes the next call rebuild AllLocationList from the cached servers.
            if (LocationList.Count == 0 && ServerList.Count > 0)
            {
                AllLocationList = new List<Location>();

                // Sorting by name, then city, fixes the order of AllLocationList and of every
                // filtered list taken from it.
                ServerList = ServerList.OrderBy(f => f.name).ThenBy(s => s.city).ToList();

                foreach (var server in ServerList)
                {
                    // The label is the name with the city appended unless the name already
                    // contains it (a case-sensitive check). For example, "Germany" with "Berlin"
                    // becomes "Germany, Berlin", while "Berlin" with "Berlin" stays "Berlin".
                    string country_name = server.name;

                    if (!country_name.Contains(server.city))
                    {
                        country_name = country_name + ", " + server.city;
                    }

                    // The OpenVPN column is true if either openvpn or openvpn2 is set, and the IKE
                    // column if either ikev2 or l2tp is set. https_proxy and naive_proxy do not
                    // reach the location.
                    AllLocationList.Add(new Location(server.hostname, server.country, GetFlag(server.country), country_name, server.protocols_wg, server.protocols_ss2, server.protocols_openvpn || server.protocols_openvpn2, server.protocols_ikev2 || server.protocols_l2tp));
                }
            }

            // A protocol value outside 0 to 3 leaves LocationList and the combo box source as the
            // previous call set them.
            if (protocol == 0)
            {
                LocationList = AllLocationList.Where(p => p.OpenVPN).ToList();
                LocationCB.ItemsSource = LocationList;
            }
            else if (protocol == 1)
            {
                LocationList = AllLocationList.Where(p => p.IKE).ToList();
                LocationCB.ItemsSource = LocationList;
            }
            else if (protocol == 2)
            {
                LocationList = AllLocationList.Where(p => p.WireGuard).ToList();
                LocationCB.ItemsSource = LocationList;
            }
            else if (protocol == 3)
            {
                LocationList = AllLocationList.Where(p => p.SS2).ToList();
                LocationCB.ItemsSource = LocationList;
            }

            // A non-empty hostname takes precedence over the country. FindIndex returns -1 when
            // nothing matches, which leaves the combo box with no selection.
            if (hostname == "")
            {
                int index = LocationList.FindIndex(p => p.Country == country_code);
                LocationCB.SelectedIndex = index;
            }
            else
            {
                int index = LocationList.FindIndex(p => p.HostName == hostname);
                LocationCB.SelectedIndex = index;
            }

            // The logged index is -1 when no location matched.
            log.LogWrite($"Server file processing completed LocationCB {LocationCB.SelectedIndex}");
        }
    }
}
