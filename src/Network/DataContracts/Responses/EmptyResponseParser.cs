/*
 * Ignores the body and returns null, so a SendCommand waiting on this response gets null.
 */
namespace BulletTime.Network.DataContracts.Responses
{
	public class EmptyResponseParser<TServerConfig> : IResponseParser<TServerConfig> where TServerConfig : ServerConfigurationBase
	{
		public object Parse(byte[] readBuffer, uint headerBodySize, TServerConfig serverConfiguration, object userData)
		{
			return null;
		}
	}
}
