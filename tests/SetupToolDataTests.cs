using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Renlerex.Halo.Client;
using Renlerex.Halo.SetupTool.Data;
using Xunit;
using static Renlerex.Tests.HaloClientTests;

namespace Renlerex.Tests
{
    public class SetupToolDataTests
    {
        static Dictionary<IPAddress, HaloDevice> _found;

        /// <summary>
        /// Polls every 500 ms for at most 60 tries, about 30 s, and returns quietly on timeout, so
        /// a slow scan shows up as the next assertion failing.
        /// </summary>
        static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 60 && !condition(); i++) await Task.Delay(500);
        }

        /// <summary>
        /// The stand-in at HALO_DEVICES' index i as one scan through HaloToolData found it.
        /// </summary>
        static async Task<HaloDevice> Found(int i)
        {
            if (_found == null)
            {
                var data = new HaloToolData();
                data.StartScanning(true);
                await Until(() => data.ScannedDevices.Count() >= 2);
                data.StopScanning();
                _found = data.ScannedDevices.ToDictionary(d => d.Endpoint.Address);
            }
            return _found[Device(i).Address];
        }

        static async Task<HaloDevice> Connected(int i)
        {
            var found = await Found(i);
            // A new HaloDevice is built rather than reusing the found one, so each test has its
            // own connection and events.
            var device = new HaloDevice(found.Endpoint) { Mac = found.Mac };
            await device.Connect("admin", "");
            return device;
        }

        [Fact]
        public async Task ScanFindsEachDeviceUnderItsMac()
        {
            var data = new HaloToolData();
            // A hand-added device on loopback with a made-up MAC, used to see when scanning clears
            // the list.
            data.Add(new HaloDevice(new IPEndPoint(IPAddress.Loopback, 1)) { Mac = "00-00-00-00-00-01" });
            data.StartScanning(false);
            data.StartScanning(true);
            Assert.True(data.IsScanning);
            await Until(() => data.ScannedDevices.Count() >= 3);
            data.StopScanning();
            Assert.False(data.IsScanning);

            Assert.True(data.Contains("00-00-00-00-00-01"));
            for (var i = 0; i < 2; i++)
            {
                var d = data.ScannedDevices.Single(x => x.Endpoint.Address.Equals(Device(i).Address));
                // MACs are six uppercase hex pairs joined by hyphens.
                Assert.Matches("^([0-9A-F]{2}-){5}[0-9A-F]{2}$", d.Mac);
                Assert.Equal(($"halo-{i + 1}", Device(i).Port), (d.DisplayName, d.Endpoint.Port));
                Assert.StartsWith($"halo-{i + 1}._ipv-media._tcp", d.Name);
            }
            // Starting with true from a stopped state clears the list, so the hand-added device is
            // gone.
            data.StartScanning(true);
            data.StopScanning();
            Assert.False(data.Contains("00-00-00-00-00-01"));
        }

        [Fact]
        public void DevicesAreKeptByMacInAnyCase()
        {
            var data = new HaloToolData();
            var device = new HaloDevice(new IPEndPoint(IPAddress.Loopback, 1)) { Mac = "0a-1b-2c-3d-4e-5f" };
            // A device with no Mac is refused.
            Assert.False(data.Add(new HaloDevice(new IPEndPoint(IPAddress.Loopback, 2))));
            Assert.True(data.Add(device));
            Assert.True(data.Contains("0A-1B-2C-3D-4E-5F"));
            // Lookup, Contains and Remove ignore the case of the MAC.
            Assert.Same(device, data["0a-1B-2c-3D-4e-5F"]);
            data.Remove("0A-1b-2C-3d-4E-5f");
            Assert.False(data.Contains("0a-1b-2c-3d-4e-5f"));
            Assert.Empty(data.ScannedDevices);
        }

        [Fact]
        public async Task SessionConnectsWithTheDefaultPasswordAndEnds()
        {
            var found = await Found(0);
            var device = new HaloDevice(found.Endpoint) { Mac = found.Mac };
            var changes = new List<ConnectionChangedEventArgs>();
            device.ConnectionChanged += (s, e) => changes.Add(e);
            // Refresh before any Connect fails with the message "Not connected".
            Assert.Equal("Not connected", (await Assert.ThrowsAsync<HttpRequestException>(() => device.Refresh())).Message);
            await Assert.ThrowsAsync<HttpRequestException>(() => device.Connect("admin", "wrong"));

            await device.Connect("admin", "");
            Assert.Equal(HaloUserRole.Admin, device.CurrentUser.Role);
            Assert.Equal(HaloUserRole.Admin, device.Users["admin"].Role);
            Assert.Equal(found.Endpoint.Address.ToString(), device.Net.IPAddress);
            Assert.Equal(RtspAuthentication.Digest, device.Authentication);
            device.Dispose();
            Assert.False(device.Connected);
            await Assert.ThrowsAsync<HttpRequestException>(() => device.GetIfconfig());
            // Three events are expected: one errored event before the successful Connect, then
            // connected, then disconnected by Dispose.
            Assert.Equal(new[] { "error", "True", "False" }, changes.Select(e => e.Errored ? "error" : e.Connected.ToString()));
        }

        [Fact]
        public async Task RebootNeedsTheKeyAndTheHealthCheckSeesTheDeviceGo()
        {
            var device = await Connected(1);
            // Device 1 offers only Basic, unlike device 0.
            Assert.Equal(RtspAuthentication.Basic, device.Authentication);
            await Task.Delay(5000);
            var log = await device.GetLog("server");
            await device.Connect("admin", "");
            // Waits until the second login's GET /api/config appears in the part of the server log
            // written after the first read.
            while (!(await device.GetLog("server")).Substring(log.Length).Contains("GET /api/config\n"))
                await Task.Delay(100);
            // The first login's health check, due 10 s after the second, must have ended with it.
            log = await device.GetLog("server");
            // 12 s covers the 10 s that follow the second login, with 2 s to spare.
            await Task.Delay(12000);
            Assert.DoesNotContain("GET /api/config\n", (await device.GetLog("server")).Substring(log.Length));

            var lost = new TaskCompletionSource<bool>();
            device.ConnectionChanged += (s, e) => { if (e.Errored) lost.TrySetResult(true); };
            var e403 = await Assert.ThrowsAsync<HttpRequestException>(() => device.Reboot(false, "'wrong'"));
            Assert.StartsWith("403", e403.Message);
            Assert.Equal("OK", await device.Reboot(false, await device.GetKey()));
            Assert.Same(lost.Task, await Task.WhenAny(lost.Task, Task.Delay(25000)));
            Assert.False(device.Connected);

            for (var i = 0; !device.Connected && i < 40; i++)
            {
                await Task.Delay(1000);
                try { await device.Connect("admin", ""); } catch (HttpRequestException) { }
            }
            Assert.Equal("OK", await device.Reboot(true, await device.GetKey()));
            device.Dispose();
        }

        [Fact]
        public async Task SaveNetSendsTheEditedSettings()
        {
            var device = await Connected(0);
            try
            {
                device.Net.Routers = "10.9.0.1";
                await device.SaveNet();
                await device.Refresh();
                Assert.Equal("10.9.0.1", device.Net.Routers);
            }
            finally
            {
                device.Net.Routers = "";
                await device.SaveNet();
                device.Dispose();
            }
        }

        [Fact]
        public async Task LogsAreListedAndRead()
        {
            var device = await Connected(0);
            var logs = await device.GetAvailableLogs();
            Assert.NotEmpty(logs);
            Assert.NotEmpty(await device.GetLog(logs[0]));
            Assert.StartsWith("404", (await Assert.ThrowsAsync<HttpRequestException>(() => device.GetLog("no-such-log"))).Message);
            device.Dispose();
        }

        [Fact]
        public async Task IfconfigShowsTheDevicesAddress()
        {
            var device = await Connected(0);
            Assert.Contains(device.Endpoint.Address.ToString(), await device.GetIfconfig());
            device.Dispose();
        }

        [Fact]
        public async Task DhcpcdIsSavedAndReadBack()
        {
            var device = await Connected(0);
            await device.SaveDhcpcd("interface eth0\nstatic routers=10.9.0.1\n");
            Assert.Equal("interface eth0\nstatic routers=10.9.0.1\n", await device.GetDhcpcd());
            device.Dispose();
        }

        [Fact]
        public async Task ServerconfIsSavedAndReadBack()
        {
            var device = await Connected(0);
            var before = await device.GetServerconf();
            await device.SaveServerconf("{\"name\":\"studio\"}");
            Assert.Equal("{\"name\":\"studio\"}", await device.GetServerconf());
            await device.SaveServerconf(before);
            device.Dispose();
        }

        [Fact]
        public async Task ChangePasswordLogsTheOwnUserInAgain()
        {
            var device = await Connected(0);
            var mac = device.Mac.Replace("-", "");
            await device.ChangePassword("viewer", "v2");
            // A separate client checks that the new viewer password is in force.
            await new HaloClient(device.Endpoint).Connect("viewer", "v2");
            await device.ChangePassword("viewer", "viewer");
            try
            {
                await device.ChangePassword("admin", "n3w");
                // After its own password changes, the device stays connected as admin.
                Assert.Equal(("admin", true), (device.CurrentUser.Name, device.Connected));
                await new HaloClient(device.Endpoint).Connect("admin", "n3w");
            }
            finally
            {
                // Restoring the MAC as the admin password keeps the empty-password default working
                // for later tests.
                await device.ChangePassword("admin", mac);
                device.Dispose();
            }
        }

        [Fact]
        public async Task UploadIsRefusedWhileAnUpgradeIsPending()
        {
            var device = await Connected(0);
            var key = await device.GetKey();
            Assert.Equal("OK", await device.UploadPackage(new byte[] { 7, 7 }, key, true));
            await Assert.ThrowsAsync<NotSupportedException>(() => device.UploadPackage(new byte[] { 7, 7 }, key));
            device.Dispose();
        }

        [Fact]
        public async Task UrisCarryCredentialsWhenAsked()
        {
            var device = await Connected(0);
            var ep = device.Endpoint;
            // Without an argument the URIs carry no user info; with true they embed admin and the
            // password derived from the MAC.
            Assert.Equal($"http://{ep}/", device.GetBaseUri().ToString());
            Assert.Equal($"http://{ep}/api/gfx/stream.jpeg", device.GetStreamUri().ToString());
            Assert.Equal($"http://admin:{device.Mac.Replace("-", "")}@{ep}/api/gfx/stream.jpeg", device.GetStreamUri(true).ToString());
            device.Dispose();
        }
    }
}
