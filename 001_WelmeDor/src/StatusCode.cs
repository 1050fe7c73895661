namespace WelmeDor
{
	public enum StatusCode
	{
		//OK statuses
		EA_OK = 0x0000,
		/// <summary>
		/// Statuses here are compared against values built by MatchOkCode.
		/// </summary>
		EA_INVALID_DATA = 0x0080, EA_WRITE_ERROR = 0x0095, EA_BE_CHECK = 0x0098,
		EA_TEST_MODE = 0x00A0, EA_SERVICE_MODE = 0x00A8, EA_FSR = 0x00B8,
	}
}
