/*
 * Which scheme, Basic or Digest, last authenticated a HaloClient request.
 */
namespace Renlerex.Halo.Client {
	public enum RtspAuthentication {
		Basic,
		Digest,
	}
}
