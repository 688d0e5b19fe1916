/*
 * Roles a user can hold; GetUsers maps only "admin" to Admin.
 */
namespace Renlerex.Halo.Client {
	public enum HaloUserRole {
		User,
		Admin,
	}
}
