/*
 * Holds the discovered devices keyed by uppercased MAC and drives a HaloDeviceScanner. Each found
 * device is added under a lock and a ScannedDevices change notification is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerex.App.Base;
using Zeroconf;
using Renlerex.Halo.Client;

namespace Renlerex.Halo.SetupTool.Data
{
    public class HaloToolData : ModelBase
    {
        IDictionary<string, HaloDevice> _scannedDevices;
        private bool _isScanning;
        HaloDeviceScanner _scanner;

        /// <summary>
        /// Throws if no device has this MAC.
        /// </summary>
        public HaloDevice this[string mac] { get { lock (_lock) return _scannedDevices[mac?.ToUpper()]; } }
        /// <summary>
        /// Returns a copy, so callers can enumerate while scanner threads keep adding.
        /// </summary>
        public IEnumerable<HaloDevice> ScannedDevices { get { lock (_lock) return _scannedDevices.Values.ToArray(); } }
        public bool IsScanning {

            get => _isScanning;
            private set => SetNotify(ref _isScanning, value);
        }

        public HaloToolData()
        {
            _scannedDevices = new Dictionary<string, HaloDevice>();
        }

        /// <summary>
        /// With clearDevices false, earlier results are kept and merged with new finds.
        /// </summary>
        public void StartScanning(bool clearDevices)
        {
            if (IsScanning)
                return;
            if (clearDevices)
            {
                lock (_lock) _scannedDevices.Clear();
                Notify("ScannedDevices");
            }
            _scanner = new HaloDeviceScanner();
            // This handler runs on the scanner's per-host threads, which is why Add locks.
            _scanner.DeviceFound += (s, e) => { Add(e.Device); };
            _scanner.Scan();
            IsScanning = true;
        }

        public void StopScanning()
        {
            _scanner?.Dispose();
            IsScanning = false;
        }

        object _lock = new object();

        public bool Add(HaloDevice device)
        {
            lock (_lock)
            {
                var mac = device?.Mac?.ToUpper();
                // Devices without a MAC are rejected; a repeated MAC replaces the earlier entry,
                // so only the last service found on a host is kept.
                if (string.IsNullOrEmpty(mac))
                    return false;
                _scannedDevices[mac] = device;
                Notify("ScannedDevices");
                return true;
            }
        }
        public void Remove(string macAddress)
        {
            macAddress = macAddress?.ToUpper();
            lock (_lock) _scannedDevices.Remove(macAddress);
        }
        public bool Contains(string macAddress)
        {
            macAddress = macAddress?.ToUpper();
            lock (_lock) return _scannedDevices.ContainsKey(macAddress);
        }
    }
}
