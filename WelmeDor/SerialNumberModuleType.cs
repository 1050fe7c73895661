/*
 * Enumeration declared with no named members.
 */
namespace WelmeDor
{
	public enum SerialNumberModuleType
	{
	}
}
