/*
 * Converts an implementer to a string and restores it from JSON text.
 */
namespace Proxy.Mono.Common.Host
{
	public interface IPersistJson
	{
		string Serialize ();
		void Deserialize (string json);
	}
}
