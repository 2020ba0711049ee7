/*
 * What every exposed Homematic device offers the client: its id, owner, device state and model,
 * a way to take a newer state and to refresh itself from it, and the interface its channels came
 * from, which picks the XML-RPC endpoint its writes go to.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public interface IHomematicDevice
	{
		string DeviceId { get; }
		SOLNOTECHomematic Owner { get; }
		HomematicState State { get; }
		SOLNOTECBaseDevice Device { get; }
		string Interface => State.Interface;

		void take(HomematicState state);
		void update();
	}

	public enum HomematicSensorKind
	{
		none,
		contact,
		motion,
		water
	}
}
