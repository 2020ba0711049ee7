/*
 * A lock: isOn means locked, and lock and unlock are the controller's commands.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECLockDevice : SOLNOTECBaseDevice
	{
		public virtual void setLock() { }
		public virtual void setUnlock() { }
		public virtual void setClose() { }
		public virtual void setOpen() { }
	}
}
