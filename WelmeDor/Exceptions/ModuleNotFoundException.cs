/*
 * Thrown when a requested module type is absent from the read configuration.
 */
using HexParser;

namespace WelmeDor.Exceptions
{
	public class ModuleNotFoundException : WelmeDorException
	{
		public ModuleNotFoundException(ModuleType moduleType) : base($"Module {moduleType} is not found") { }
	}
}
