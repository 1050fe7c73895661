/*
 * Start and end addresses of one memory page, set only during initialization.
 */
namespace WelmeDor
{
	public class MemoryPage
	{
		public uint Start { get; init; }
		public uint End { get; init; }
	}
}
