/*
 * A list of buttons the controller can press by index, and the button, and appliance devices the
 * paired wrappers show.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		public bool usePress { get; set; }

		public virtual void setPress(int index, string[] values) { }
	}

	public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
	{
		public virtual void setPress() { }
	}

	public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
	{
	}
}
