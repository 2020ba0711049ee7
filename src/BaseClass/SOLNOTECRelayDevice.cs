/*
 * A relay: on and off are the controller's commands, and they reach the device's close and open,
 * so close means on.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
	{
		public virtual bool isReadOnly { get { return false; } }

		public virtual void setOn() { setClose(); }
		public virtual void setOff() { setOpen(); }
		public virtual void setClose() { }
		public virtual void setOpen() { }
	}
}
