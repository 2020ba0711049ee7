/*
 * A heating and cooling device: set point ranges, the modes and smart modes it offers (id to
 * label), its readings, and the commands the controller sends to it. Temperatures are in degrees
 * Celsius when isCentigrade is set.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
	public class CPLLCHVACDevice : SOLNOTECBaseDevice
	{
		public static class Constants
		{
			public const string cOffMode = "Off";
			public const string cAutoMode = "Auto";
		}

		public bool isCentigrade { get; set; }
		public bool hasThermostat { get; set; }
		public bool useSingleSetPoint { get; set; }
		public bool hasCurrentTemp { get; set; }
		public bool hasHumidity { get; set; }
		public double currentTemp { get; set; }
		public double humidity { get; set; }

		public string acMode { get; set; } = Constants.cOffMode;
		public string currentMode { get; set; } = Constants.cOffMode;
		public string currentSmart { get; set; } = string.Empty;
		public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
		public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();

		public SOLNOTECRange heat { get; } = new SOLNOTECRange();
		public SOLNOTECRange auto { get; } = new SOLNOTECRange();

		public virtual void sendModeCommand(string mode) { }
		public virtual void sendSmartCommand(string command) { }
		public virtual void setHeatTemp(double temp) { }
		public virtual void setAutoTemp(double temp) { }
	}
}
