/*
 * Turns a read buffer and its body size into an object, given the server configuration and caller
 * data.
 */
namespace BulletTime.Network
{
	public interface IResponseParser<in TServerConfig>
		where TServerConfig : ServerConfigurationBase
	{
		object Parse(byte[] readBuffer, uint headerBodySize, TServerConfig serverConfiguration, object userData);
	}
}
