/*
 * Holds a device's network settings and normalizes each address on assignment through
 * IPAddress.Parse, so a malformed value throws when set. CombinedAddress joins the address with a
 * prefix length counted from Netmask, and _maskToInt rejects masks whose one bits are not
 * contiguous from the left.
 */
namespace Renlerex.Halo.Client {
	using System;
	using System.Linq;
	using System.Net;

	public class HaloNetInfo {
		/// <summary>
		/// The index equals the count of leading one bits in a mask octet.
		/// </summary>
		private static Int32[] _snBytes = new[] {
			0x0,    //  .0   x bits
			0x80,   //  .128  1 bit
			0xC0,   //  .192  2 bits
			0xE0,   //  .224  3 bits
			0xF0,   //  .240  4 bits
			0xF8,   //  .248  5 bits
			0xFC,   //  .252  6 bits
			0xFE,   //  .254  7 bits
			0xFF,   //  .255  8 bits
		};

		private String _ipAddress;
		public String IPAddress {
			get { return _ipAddress; }
			set { _ipAddress = _validateIP(value); }
		}

		private String _netmask;
		public String Netmask {
			get { return _netmask; }
			set { _netmask = _validateIP(value); }
		}

		private String _dns;
		public String DNS {
			get { return _dns; }
			set { _dns = _validateIPList(value); }
		}

		private String _routers;
		public String Routers {
			get { return _routers; }
			set { _routers = _validateIPList(value); }
		}

		/// <summary>
		/// <c>false</c> for DHCP
		/// <c>true</c> for a static IP address
		/// </summary>
		public Boolean UseStatic { get; set; }

		public String CombinedAddress {
			get { return _ipAddress + "/" + _maskToInt(System.Net.IPAddress.Parse(this.Netmask)); }
		}

		private Int32 _maskToInt(IPAddress mask) {
			Int32 n = 0;

			return mask.GetAddressBytes().Aggregate(0, (a, b) => {
				var m = Array.IndexOf(_snBytes, (Int32)b);
				if (a != (n++ * 8) && m > 0 || m < 0) {
					throw new FormatException(mask + " is not a valid network mask");
				}

				return a + m;
			});
		}

		private String _validateIP(String value) {
			if (String.IsNullOrEmpty(value)) return value;

			return System.Net.IPAddress.Parse(value).ToString();
		}
		private String _validateIPList(String value) {
			if (String.IsNullOrEmpty(value)) return value;

			// Splits on whitespace, parses each entry and rejoins them with single spaces.
			return String.Join(" ", value.Trim().Split().Select(s => System.Net.IPAddress.Parse(s)));
		}
	}
}
