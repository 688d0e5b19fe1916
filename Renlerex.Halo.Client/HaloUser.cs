/*
 * A user name paired with the role it holds on the device.
 */
namespace Renlerex.Halo.Client {
	using System;
	public class HaloUser {
		public String Name { get; set; }
		public HaloUserRole Role { get; set; }
	}
}
