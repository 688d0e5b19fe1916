/*
 * Stand-in for the networked camera/media device that HaloClient and HaloDevice talk to; the real
 * device can't be had here. It serves the device's HTTP API on one address and port behind Digest
 * and Basic authentication (only Basic when started with "basic"), advertises itself by mDNS as
 * _ipv-media._tcp, and keeps its settings in memory. Each authorized request is added to its server
 * log.
 * Usage: HaloDevice ADDRESS PORT INSTANCE-NAME [basic]
 */
using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace HaloDeviceStandIn
{
    public static class Program
    {
        const string Realm = "Halo device";
        static readonly string Nonce = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        static bool _digest;
        static readonly string Key = Guid.NewGuid().ToString("N");

        static readonly Dictionary<string, string[]> Users = new Dictionary<string, string[]>();
        static readonly Dictionary<string, string> Net = new Dictionary<string, string>();
        static bool _static = true;
        static string _dhcpcd = "hostname\nclientid\npersistent\n";
        static string _config = "{}";
        static bool _upgradePending;
        static readonly Dictionary<string, string> Logs = new Dictionary<string, string>
        {
            ["system"] = "system started\n",
            ["server"] = "server listening\n",
        };

        static IPAddress _address;
        static int _port;
        static HttpListener _listener;

        public static async Task Main(string[] args)
        {
            _address = IPAddress.Parse(args[0]);
            _port = int.Parse(args[1]);
            _digest = args.ElementAtOrDefault(3) != "basic";
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .First(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(_address)));
            // The admin's first password is the interface's MAC as 12 uppercase hex digits.
            Users["admin"] = new[] { "admin", nic.GetPhysicalAddress().ToString().ToUpperInvariant() };
            Users["viewer"] = new[] { "user", "viewer" };
            Net["ip_address"] = _address + "/24";
            Net["routers"] = "";
            Net["domain_name_servers"] = "";
            _config = JsonSerializer.Serialize(new { name = args[2] });

            var mdns = new MulticastService { UseIpv6 = false };
            var sd = new ServiceDiscovery(mdns);
            sd.Advertise(new ServiceProfile(args[2], "_ipv-media._tcp", (ushort)_port, new[] { _address }));
            mdns.Start();

            Listen();
            Console.WriteLine($"{args[2]} serving on {_address}:{_port}");
            await Task.Delay(-1);
        }

        static void Listen()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://{_address}:{_port}/");
            _listener.Start();
            var listener = _listener;
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        /// <summary>
        /// A rebooting device goes away: nothing answers for a while, then it serves again.
        /// </summary>
        static async Task GoAway(int seconds)
        {
            await Task.Delay(500);
            _listener.Stop();
            await Task.Delay(seconds * 1000);
            Listen();
        }

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            int status;
            string body;
            lock (Users)
            {
                var data = new MemoryStream();
                req.InputStream.CopyTo(data);
                if (!Authorized(req))
                {
                    if (_digest)
                        res.AppendHeader("WWW-Authenticate", $"Digest realm=\"{Realm}\", nonce=\"{Nonce}\", qop=\"auth\"");
                    res.AppendHeader("WWW-Authenticate", $"Basic realm=\"{Realm}\"");
                    status = 401;
                    body = "Unauthorized";
                }
                else
                {
                    Logs["server"] += $"{req.HttpMethod} {req.RawUrl}\n";
                    (status, body) = Answer(req.HttpMethod, req.Url.AbsolutePath.TrimEnd('/'), req.QueryString, data.ToArray());
                }
            }
            res.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        /// <summary>
        /// Checks a Basic Authorization, or a Digest one for this exact method and uri:
        /// response = MD5(HA1:nonce:nc:cnonce:qop:HA2), with the values the client sent and nc eight
        /// hex digits.
        /// </summary>
        static bool Authorized(HttpListenerRequest req)
        {
            var header = req.Headers["Authorization"];
            if (header != null && header.StartsWith("Basic "))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
                return Users.TryGetValue(pair[0], out var basicUser) && pair.Length == 2 && pair[1] == basicUser[1];
            }
            if (!_digest || header == null || !header.StartsWith("Digest ")) return false;
            var p = Regex.Matches(header.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            string V(string k) => p.TryGetValue(k, out var v) ? v : "";
            if (!Users.TryGetValue(V("username"), out var user) || V("realm") != Realm || V("nonce") != Nonce)
                return false;
            if (Uri.UnescapeDataString(V("uri")) != Uri.UnescapeDataString(req.RawUrl) || !Regex.IsMatch(V("nc"), "^[0-9a-fA-F]{8}$"))
                return false;
            var ha1 = Md5($"{V("username")}:{Realm}:{user[1]}");
            var ha2 = Md5($"{req.HttpMethod}:{V("uri")}");
            return V("response") == Md5($"{ha1}:{Nonce}:{V("nc")}:{V("cnonce")}:{V("qop")}:{ha2}");
        }

        static (int, string) Answer(string method, string path, System.Collections.Specialized.NameValueCollection q, byte[] data)
        {
            var body = Encoding.UTF8.GetString(data);
            var get = method == "GET";
            var post = method == "POST";
            if (get && path == "/api/device/users")
                return (200, JsonSerializer.Serialize(Users.ToDictionary(u => u.Key, u => u.Value[0])));
            if (post && path.StartsWith("/api/device/users/"))
            {
                var name = path.Substring("/api/device/users/".Length);
                if (!Users.ContainsKey(name)) return (404, "No such user");
                Users[name][1] = JsonDocument.Parse(body).RootElement.GetProperty("password").GetString();
                return (200, "OK");
            }
            if (path == "/api/device/net" && q["advanced"] == "true")
            {
                if (post) _dhcpcd = body;
                return (200, _dhcpcd);
            }
            if (get && path == "/api/device/net")
                return (200, _static ? JsonSerializer.Serialize(Net) : "[]");
            if (post && path == "/api/device/net")
            {
                _static = bool.TryParse(q["static"], out var s) && s;
                foreach (var k in Net.Keys.ToArray())
                    Net[k] = q[k] ?? "";
                return (200, "OK");
            }
            if (get && path == "/api/device/exec")
            {
                switch (q["command"])
                {
                    case "ifconfig": return (200, Ifconfig());
                    case "get-key": return (200, JsonSerializer.Serialize(Key));
                    case "reboot":
                    case "soft-reboot":
                        if (q["verify"] != Key) return (403, "Wrong key");
                        _upgradePending = false;
                        _ = GoAway(q["command"] == "reboot" ? 20 : 3);
                        return (200, "OK");
                }
                return (400, "Unknown command");
            }
            if (get && path == "/api/upk")
                return (200, _upgradePending ? "true" : "false");
            if (post && path == "/api/upk")
            {
                if (q["verify"] != Key) return (403, "Wrong key");
                var sha = Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();
                if (q["sha1"] != sha) return (400, "SHA-1 does not match");
                _upgradePending = true;
                return (200, "OK");
            }
            if (path == "/api/config")
            {
                if (post) _config = body;
                return (200, _config);
            }
            if (get && path == "/api/logs")
                return (200, JsonSerializer.Serialize(Logs.Keys));
            if (get && path.StartsWith("/api/logs/"))
                return Logs.TryGetValue(path.Substring("/api/logs/".Length), out var log) ? (200, log) : (404, "No such log");
            return (404, "Not found");
        }

        static string Ifconfig()
        {
            var sb = new StringBuilder();
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                sb.AppendLine($"{n.Name}: flags=<{n.OperationalStatus}>");
                foreach (var a in n.GetIPProperties().UnicastAddresses)
                    sb.AppendLine($"        inet {a.Address}  prefixlen {a.PrefixLength}");
                sb.AppendLine($"        ether {string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")))}");
            }
            return sb.ToString();
        }

        static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }
}
