/*
 * A sensor: a binary state in isOn, temperature, humidity and light level readings, and a power
 * meter. It only reports.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECPowerMeter
	{
		public bool hasPower { get; set; }
		public bool hasEnergy { get; set; }
		public bool hasAmperage { get; set; }
		public bool hasVoltage { get; set; }
		public bool hasFrequency { get; set; }

		public double power { get; set; }
		public double energy { get; set; }
		public double amperage { get; set; }
		public double voltage { get; set; }
		public double frequency { get; set; }
	}

	public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
	{
		public bool isCelsius { get; set; }
		public bool hasTemperature { get; set; }
		public bool hasHumidity { get; set; }
		public bool hasLightLevel { get; set; }
		public double temperature { get; set; }
		public long humidity { get; set; }
		public long lightLevel { get; set; }
		public SOLNOTECPowerMeter powerMeter { get; } = new SOLNOTECPowerMeter();
	}
}
