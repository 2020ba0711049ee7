/*
 * A light: level I from 0 to 1, hue H and saturation S from 0 to 1, colour temperature T in kelvin
 * within cct, and the commands the controller sends to it.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECRange
	{
		public double min { get; set; }
		public double max { get; set; }
		public double step { get; set; } = 1;
		public double value { get; set; }
	}

	public class SOLNOTECLightDevice : SOLNOTECBaseDevice
	{
		public bool isDimmable { get; set; }
		public bool isColor { get; set; }
		public bool isCCT { get; set; }
		public SOLNOTECLightMode Mode { get; set; } = SOLNOTECLightMode.hsv;
		public SOLNOTECRange cct { get; } = new SOLNOTECRange { min = 2000, max = 6500 };

		public double I { get; set; }
		public double H { get; set; }
		public double S { get; set; }
		public double T { get; set; }

		public virtual void setOn() { }
		public virtual void setOff() { }
		public virtual void setI() { }
		public virtual void setT() { }
		public virtual void setTV() { }
		public virtual void setH() { }
		public virtual void setS() { }
		public virtual void setHSV() { }
	}
}
