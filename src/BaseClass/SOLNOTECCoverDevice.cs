/*
 * A cover: position and tilt from 0 (closed) to 1 (open), what it can do, and the commands the
 * controller sends to it.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECCoverDevice : SOLNOTECBaseDevice
	{
		public SOLNOTECCoverCat Category { get; set; } = SOLNOTECCoverCat.shade;
		public bool hasStop { get; set; }
		public bool hasPosition { get; set; }
		public bool hasTilt { get; set; }
		public double position { get; set; }
		public double tilt { get; set; }

		public virtual void setOpen() { }
		public virtual void setClose() { }
		public virtual void setStop() { }
		public virtual void setPosition(double value) { }
		public virtual void setTiltPosition(double value) { }
		public virtual void setTiltOpen() { }
		public virtual void setTiltClose() { }
	}
}
