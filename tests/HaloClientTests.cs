using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Renlerex.Halo.Client;
using Xunit;

namespace Renlerex.Tests
{
    public class HaloClientTests
    {
        /// <summary>
        /// The device stand-ins that stubs/with-devices started, from its HALO_DEVICES setting.
        /// </summary>
        public static IPEndPoint Device(int i)
        {
            // HALO_DEVICES holds space-separated address:port pairs; splitting on ':' suits only
            // IPv4 addresses, and an index past the list throws IndexOutOfRangeException.
            var devices = Environment.GetEnvironmentVariable("HALO_DEVICES")
                ?? throw new InvalidOperationException("Run the tests through stubs/with-devices");
            var d = devices.Split(' ')[i].Split(':');
            return new IPEndPoint(IPAddress.Parse(d[0]), int.Parse(d[1]));
        }

        static async Task<HaloClient> Viewer()
        {
            var client = new HaloClient(Device(0));
            await client.Connect("viewer", "viewer");
            return client;
        }

        [Fact]
        public void NetInfoNormalisesAndCombinesAddresses()
        {
            var ni = new HaloNetInfo { IPAddress = "10.0.0.10", Netmask = "255.255.254.0", DNS = " 1.1.1.1 8.8.8.8\n" };
            Assert.Equal("10.0.0.10/23", ni.CombinedAddress);
            Assert.Equal("1.1.1.1 8.8.8.8", ni.DNS);
            ni.Netmask = "255.255.255.0";
            Assert.Equal("10.0.0.10/24", ni.CombinedAddress);

            // The setters check the format: 256 is out of range for an IPv4 octet and "router" is
            // no address, so both throw FormatException.
            Assert.Throws<FormatException>(() => ni.IPAddress = "10.0.0.256");
            Assert.Throws<FormatException>(() => ni.Routers = "10.0.0.1 router");
            ni.Netmask = "255.0.255.0";
            Assert.Throws<FormatException>(() => ni.CombinedAddress);
        }

        [Fact]
        public async Task ConnectAnswersTheDigestChallenge()
        {
            var client = new HaloClient(Device(0));
            Assert.Equal("viewer", (await client.Connect("viewer", "viewer")).Name);
            // Device 0 offers Digest, and the client is expected to use it over Basic.
            Assert.Equal(("viewer", "viewer", RtspAuthentication.Digest), (client.Username, client.Password, client.Authentication));
            client.Disconnect();
            // Disconnect clears the stored password.
            Assert.Null(client.Password);

            var wrong = new HaloClient(Device(0));
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => wrong.Connect("viewer", "nope"));
            // A rejected login surfaces as an HttpRequestException whose message starts with the
            // status code 401.
            Assert.StartsWith("401", e.Message);
        }

        [Fact]
        public async Task UsersComeWithTheirRoles()
        {
            var users = (await (await Viewer()).GetUsers()).ToDictionary(u => u.Name, u => u.Role);
            Assert.Equal(HaloUserRole.Admin, users["admin"]);
            Assert.Equal(HaloUserRole.User, users["viewer"]);
        }

        [Fact]
        public async Task NetInfoParsesTheStaticAddress()
        {
            var ni = await (await Viewer()).GetNetInfo();
            Assert.True(ni.UseStatic);
            Assert.Equal((Device(0).Address.ToString(), "255.255.255.0"), (ni.IPAddress, ni.Netmask));
        }

        [Fact]
        public async Task SavedNetworkSettingsAreReportedBack()
        {
            var client = await Viewer();
            var before = await client.GetNetInfo();
            try
            {
                await client.Save(new HaloNetInfo
                {
                    UseStatic = true, IPAddress = "10.9.8.7", Netmask = "255.255.0.0", Routers = "10.9.0.1", DNS = "10.9.0.2 10.9.0.3",
                });
                var ni = await client.GetNetInfo();
                Assert.Equal(("10.9.8.7", "255.255.0.0", "10.9.0.1", "10.9.0.2 10.9.0.3"), (ni.IPAddress, ni.Netmask, ni.Routers, ni.DNS));

                await client.Save(new HaloNetInfo { UseStatic = false });
                Assert.False((await client.GetNetInfo()).UseStatic);
            }
            finally { await client.Save(before); }
        }

        [Fact]
        public async Task PackageIsPostedWithItsHashAndKey()
        {
            var client = await Viewer();
            var key = await client.GetSecurityKey();
            // The key comes back as a JSON string with its quotes and is passed on in that form.
            Assert.Matches("^\"\\w+\"$", key);
            Assert.Equal("OK", await client.UploadPackage(new byte[] { 0, 1, 2, 255 }, key));
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => client.UploadPackage(new byte[] { 1 }, "\"wrong\""));
            Assert.StartsWith("403", e.Message);
        }

        [Fact]
        public async Task RawRequestsAndTheirErrors()
        {
            var client = await Viewer();
            var before = await client.Fetch("/api/config");
            try
            {
                // port is sent as null so that the test can check the null is stored with the
                // config.
                await client.Fetch("/api/config", HttpMethod.Post, JsonContent.From(new { name = "studio", port = (int?)null }));
                // The anonymous object gives the shape to deserialize into, and the path here has
                // no leading slash.
                Assert.Equal("studio", (await client.Fetch(new { name = "" }, "api/config")).name);
                Assert.Contains("\"port\":null", await client.Fetch("/api/config/"));
            }
            finally { await client.Fetch("/api/config", HttpMethod.Post, new StringContent(before)); }
            Assert.Contains("system", await client.Fetch<string[]>("/api/logs"));
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => client.Fetch("/api/nothing"));
            Assert.StartsWith("404", e.Message);
        }
    }
}
