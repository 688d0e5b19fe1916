/*
 * Browses mDNS for the "_ipv-media._tcp.local." service type. For each host that answers, it
 * starts a thread that pings the host, reads its MAC from the arp table and raises DeviceFound
 * once per advertised service. Resolution keeps running until Stop cancels it.
 */
using Zeroconf;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace Renlerex.Halo.SetupTool.Data
{
    public class HaloDeviceScanner : IDisposable
    {
        public EventHandler<HaloDeviceFoundEventArgs> DeviceFound;
        CancellationTokenSource _taskCancel;

        public void Scan()
        {
            // Calling Scan while a scan is running does nothing.
            if (null != _taskCancel) return;
            _taskCancel = new CancellationTokenSource();
            // The returned task is not awaited; results arrive through _resolveHost and stop only
            // when the token is cancelled.
            ZeroconfResolver.ResolveAsync("_ipv-media._tcp.local.", TimeSpan.MaxValue, 2, 2000, _resolveHost, _taskCancel.Token);
        }

        void _resolveHost(IZeroconfHost host)
        {
            // The ping and arp calls block, so each host is handled on its own thread instead of
            // inside the resolver callback.
            var thd = new Thread(() =>
            {
                var addr = IPAddress.Parse(host.IPAddress);
                string mac = null;

                using (var ping = new Ping())
                {
                    var status = ping.Send(addr).Status;
                    // Hosts that do not answer the ping are dropped without an event.
                    if (IPStatus.Success != status)
                        return;
                }

                var psi = new ProcessStartInfo();
                psi.FileName = "arp";
                psi.Arguments = "-a " + addr;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    p.WaitForExit();
                    // If arp fails the host is dropped; if arp succeeds but no MAC matches, mac
                    // stays null and the device is still raised.
                    if (0 != p.ExitCode)
                        return;
                    var stdout = p.StandardOutput.ReadToEnd();
                    // Matches dash-separated lowercase hex such as "00-1a-2b-3c-4d-5e".
                    var mc = Regex.Match(stdout, "([\\da-f]{1,2}-){5}[\\da-f]{1,2}");
                    if (mc.Success)
                        mac = $"{mc}";
                }

                // Every service on a host gives a device with the same address and MAC, differing
                // only by port and name.
                foreach (var servicePair in host.Services)
                {
                    var service = servicePair.Value;
                    var device = new HaloDevice(new IPEndPoint(addr, service.Port))
                    {
                        DisplayName = host.DisplayName,
                        Name = service.Name,
                        Mac = mac?.ToUpper()
                    };
                    DeviceFound?.Invoke(this, new HaloDeviceFoundEventArgs(device));
                }
            });
            thd.Start();
        }

        public void Stop()
        {
            if (null != _taskCancel)
            {
                _taskCancel.Cancel();
                // Cancel has already signalled this handle, so the wait returns at once; clearing
                // the source lets Scan start again.
                _taskCancel.Token.WaitHandle.WaitOne();
                _taskCancel = null;
            }
        }

        public void Dispose() => Stop();
    }

    public class HaloDeviceFoundEventArgs : EventArgs
    {
        public DateTime When { get; }
        public HaloDevice Device { get; }
        public HaloDeviceFoundEventArgs(HaloDevice device)
        {
            When = DateTime.Now;
            Device = device;
        }
    }
}
