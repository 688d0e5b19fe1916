/*
 * Uses the libraries as a setup tool would: scans the LAN for a few seconds, prints each device
 * found, then connects to the first one with an empty password, so that the default one made from
 * its MAC is used, and prints its users, network settings and log names.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Renlerex.Halo.SetupTool.Data;

namespace Renlerex.Example
{
    public static class Program
    {
        public static async Task Main()
        {
            var data = new HaloToolData();
            data.StartScanning(true);
            await Task.Delay(5000);
            data.StopScanning();
            foreach (var found in data.ScannedDevices)
                Console.WriteLine($"{found.Mac}  {found.DisplayName}  {found.Name}  {found.Endpoint}");

            var device = data.ScannedDevices.FirstOrDefault();
            if (device == null)
            {
                Console.WriteLine("No device found");
                return;
            }
            await device.Connect("admin", "");
            Console.WriteLine($"Users of {device.DisplayName}:");
            foreach (var user in device.Users.Values)
                Console.WriteLine($"  {user.Name} ({user.Role})");
            var net = device.Net;
            Console.WriteLine(net.UseStatic ? $"Static {net.CombinedAddress}, routers {net.Routers}, DNS {net.DNS}" : "DHCP");
            Console.WriteLine("Logs: " + string.Join(", ", await device.GetAvailableLogs()));
            device.Dispose();
        }
    }
}
