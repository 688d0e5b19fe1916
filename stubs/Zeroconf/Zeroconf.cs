/*
 * Stand-in for the Zeroconf library, which no package registry here serves. It holds only the
 * members that HaloDeviceScanner calls and speaks mDNS itself over UdpClient: it asks for the PTR
 * records of one service type on 224.0.0.251:5353 and reports each instance that answers, with the
 * address from its A record and the name and port from its SRV record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zeroconf
{
    public interface IService
    {
        string Name { get; }
        int Port { get; }
    }

    public interface IZeroconfHost
    {
        string IPAddress { get; }
        string DisplayName { get; }
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    class Service : IService
    {
        public string Name { get; set; }
        public int Port { get; set; }
    }

    class ZeroconfHost : IZeroconfHost
    {
        public string IPAddress { get; set; }
        public string DisplayName { get; set; }
        public IReadOnlyDictionary<string, IService> Services { get; set; }
    }

    /// <summary>
    /// ResolveAsync here returns a plain Task and gathers no list, unlike Zeroconf's ResolveAsync,
    /// which also returns the hosts it found; here hosts arrive only through the callback.
    /// </summary>
    public static class ZeroconfResolver
    {
        static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        /// <summary>
        /// Asks for the protocol's instances, retries times more retryDelayMilliseconds apart, and
        /// calls back once for each instance that answers, until scanTime has passed or the token
        /// is cancelled. A scanTime too long for a timer means until cancelled.
        /// </summary>
        public static async Task ResolveAsync(string protocol, TimeSpan scanTime, int retries, int retryDelayMilliseconds,
            Action<IZeroconfHost> callback, CancellationToken token)
        {
            var type = protocol.TrimEnd('.');
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var udp = new UdpClient())
            {
                if (scanTime.TotalMilliseconds < int.MaxValue)
                    stop.CancelAfter(scanTime);
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
                udp.JoinMulticastGroup(Group.Address);
                udp.Ttl = 255;
                // Closing the socket is what ends a pending receive.
                using (stop.Token.Register(() => udp.Close()))
                {
                    var query = Query(type);
                    var asking = Task.Run(async () =>
                    {
                        for (var i = 0; i <= retries && !stop.IsCancellationRequested; i++)
                        {
                            if (i > 0) await Task.Delay(retryDelayMilliseconds, stop.Token);
                            await udp.SendAsync(query, query.Length, Group);
                        }
                    });
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    while (!stop.IsCancellationRequested)
                    {
                        UdpReceiveResult got;
                        try
                        {
                            got = await udp.ReceiveAsync();
                        }
                        catch (Exception) when (stop.IsCancellationRequested)
                        {
                            break;
                        }
                        IEnumerable<ZeroconfHost> hosts;
                        try
                        {
                            hosts = Hosts(got.Buffer, type);
                        }
                        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException)
                        {
                            continue; // a truncated or malformed packet
                        }
                        foreach (var host in hosts.Where(h => seen.Add(h.Services.Keys.First())))
                            callback(host);
                    }
                    try { await asking; } catch (Exception) { }
                }
            }
        }

        static byte[] Query(string type)
        {
            var msg = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in type.Split('.'))
            {
                var bytes = Encoding.UTF8.GetBytes(label);
                msg.Add((byte)bytes.Length);
                msg.AddRange(bytes);
            }
            msg.AddRange(new byte[] { 0, 0, 12, 0, 1 });
            return msg.ToArray();
        }

        static IEnumerable<ZeroconfHost> Hosts(byte[] msg, string type)
        {
            if ((msg[2] & 0x80) == 0) return Enumerable.Empty<ZeroconfHost>(); // a question, not a response
            var pos = 12;
            for (var q = U16(msg, 4); q > 0; q--)
            {
                ReadName(msg, ref pos);
                pos += 4;
            }
            var instances = new List<string>();
            var srv = new Dictionary<string, Tuple<string, int>>(StringComparer.OrdinalIgnoreCase);
            var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var r = U16(msg, 6) + U16(msg, 8) + U16(msg, 10); r > 0; r--)
            {
                var name = ReadName(msg, ref pos);
                var rtype = U16(msg, pos);
                var data = pos + 10;
                pos = data + U16(msg, pos + 8);
                var at = data;
                if (rtype == 12 && string.Equals(name, type, StringComparison.OrdinalIgnoreCase))
                    instances.Add(ReadName(msg, ref at));
                else if (rtype == 33)
                {
                    at += 6;
                    srv[name] = Tuple.Create(ReadName(msg, ref at), U16(msg, data + 4));
                }
                else if (rtype == 1)
                    a[name] = new IPAddress(msg.Skip(data).Take(4).ToArray()).ToString();
            }
            return instances
                .Where(i => srv.ContainsKey(i) && a.ContainsKey(srv[i].Item1))
                .Select(i => new ZeroconfHost
                {
                    IPAddress = a[srv[i].Item1],
                    DisplayName = i.Split('.')[0],
                    Services = new Dictionary<string, IService> { [i] = new Service { Name = i, Port = srv[i].Item2 } },
                })
                .ToArray();
        }

        static int U16(byte[] msg, int at) => msg[at] << 8 | msg[at + 1];

        /// <summary>
        /// Reads a dotted name at pos, following compression pointers, and leaves pos after it.
        /// </summary>
        static string ReadName(byte[] msg, ref int pos)
        {
            var labels = new List<string>();
            var at = pos;
            var jumped = false;
            for (var hops = 0; msg[at] != 0; )
            {
                if ((msg[at] & 0xC0) == 0xC0)
                {
                    if (!jumped) pos = at + 2;
                    jumped = true;
                    if (++hops > 64) throw new IndexOutOfRangeException();
                    at = (msg[at] & 0x3F) << 8 | msg[at + 1];
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(msg, at + 1, msg[at]));
                at += msg[at] + 1;
            }
            if (!jumped) pos = at + 1;
            return string.Join(".", labels);
        }
    }
}
