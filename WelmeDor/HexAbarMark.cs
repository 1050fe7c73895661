/*
 * Marker names matched, ignoring case, at the start of hex-file ABAR comment lines.
 */
namespace WelmeDor
{
	public enum HexAbarMark
	{
		ABAR_MODULE, ABAR_VERSION, ABAR_DATE
	}
}
