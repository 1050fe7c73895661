using WelmeDor.Exceptions;
using System.Text;

namespace WelmeDor
{
	public class SerialNumberModule : Module
	{
		public string SerialNumber { get; init; }

		public SerialNumberModule(ModuleType type, byte[] serialData, byte[] versionData) : base(type, versionData)
		{
			// The serial data is decoded as UTF-16 text.
			SerialNumber = Encoding.Unicode.GetString(serialData);
		}
	}
}
