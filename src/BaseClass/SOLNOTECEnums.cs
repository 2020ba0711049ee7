/*
 * The enumerations the device models share: the move state of relays, covers and locks, the
 * categories of switches and covers, the light modes and the sensor kinds.
 */
namespace SOLNOTEC.BaseClass
{
	public enum SOLNOTECMoveState
	{
		low,
		high,
		opening,
		closing,
		opened,
		closed
	}

	public enum SOLNOTECSwitchCat
	{
		switchx,
		outlet
	}

	public enum SOLNOTECCoverCat
	{
		shade
	}

	public enum SOLNOTECLightMode
	{
		hsv,
		cct
	}

	public enum SOLNOTECSensorKind
	{
		none,
		contactClosure,
		occupancy,
		water
	}
}
