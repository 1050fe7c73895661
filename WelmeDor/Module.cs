using WelmeDor.Exceptions;
using HexParser;

namespace WelmeDor
{
	public partial class Module
	{
		/// <summary>
		/// Type of the module 
		/// </summary>
		public ModuleType Type { get; private set; }
		/// <summary>
		/// Full version of the module
		/// </summary>
		public int FullVersion { get; private set; }
		/// <summary>
		/// Executable file version of the module
		/// </summary>
		public int MainVersion { get; private set; }
		/// <summary>
		/// Device specification
		/// </summary>
		public ModuleSpecification Specification { get; private set; }

		public Module(ModuleType type, int mainVersion, int fullVersion)
		{
			Type = type;
			Specification = ModuleSpecifications.GetSpecification(type);
			FullVersion = fullVersion;
			MainVersion = mainVersion;
		}

		/// <summary>
		/// Modules built from device data keep this default date.
		/// </summary>
		public DateOnly Date { get; } = DateOnly.Parse("06.03.2023");
	}
}
