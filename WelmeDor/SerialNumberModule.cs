/*
 * Module that also carries a serial number string, set at initialization.
 */
using WelmeDor.Exceptions;
using System.Text;

namespace WelmeDor
{
	public partial class SerialNumberModule : Module
	{
		public string SerialNumber { get; init; }
	}
}
