/*
 * Presents a switching channel as a relay. It reads STATE from the main channel and writes STATE
 * to the receiver channel's address. The constructor classes the device as an outlet or a general
 * switch based on the device type. take re-binds both channels to a newer state snapshot by index.
 */
using SOLNOTEC.BaseClass;
using System;

namespace SOLNOTEC.Devices
{
	public class HomematicSwitch :

		SOLNOTECRelayDevice,
		IHomematicDevice
	{
		private SOLNOTECHomematic owner;
		private HomematicState homematicState;
		private HomematicChannel channel;
		private HomematicChannel receiver;
		private SOLNOTECSwitchCat category;

		public HomematicSwitch(
			SOLNOTECHomematic owner,
			HomematicState state,
			HomematicChannel channel,
			HomematicChannel receiver,
			bool several)
		{
			Owner = owner;
			State = state;
			Channel = channel;
			Receiver = receiver;
			hasTransition = false;
			HomematicDevice.establish(
				this, owner, state, channel, state.nameOf(channel, several));
			// Types that contain PLUGGABLE_SWITCH or start with HmIP-PS become outlets; everything
			// else is switchx.
			Category =
				state.Type.Contains("PLUGGABLE_SWITCH") ||
				state.Type.StartsWith("HmIP-PS") ? SOLNOTECSwitchCat.outlet :
					SOLNOTECSwitchCat.switchx;
			update();
			isInitialized = true;
		}

		public string DeviceId { get { return ID; } }

		public SOLNOTECHomematic Owner { get { return owner; } private set { owner = value; } }

		public HomematicState State { get { return homematicState; } private set { homematicState = value; } }
		public HomematicChannel Channel { get { return channel; } private set { channel = value; } }
		public HomematicChannel Receiver { get { return receiver; } private set { receiver = value; } }

		public SOLNOTECBaseDevice Device { get { return this; } }

		public SOLNOTECSwitchCat Category { get { return category; } private set { category = value; } }

		public override string ToString()
		{
			return string.Format(
				"switch.{0}[{1}](on:{2},v:{3})",
				ID, Name, isOn, isAvailable);
		}

		public void take(HomematicState state)
		{
			this.State = state;
			this.Channel = state.channel(Channel.Index) ?? this.Channel;
			// The receiver is re-bound separately because it may be a different channel from the
			// one that is read.
			this.Receiver = state.channel(Receiver.Index) ?? this.Receiver;
		}
		public void update()
		{
			onConsole?.Invoke("HomematicSwitch.update:" + ID);
			HomematicDevice.available(this);
			bool? state = Channel.getBool("STATE");
			// A missing STATE leaves isOn and state unchanged.
			if (state == null) return;
			isOn = state.Value;
			this.state = isOn ? SOLNOTECMoveState.high : SOLNOTECMoveState.low;
		}

		public override void setClose()
		{
			onConsole?.Invoke("HomematicSwitch.setClose:" + ID);
			// Close means on here: setClose writes STATE true and setOpen writes false.
			Owner.setValue(this, Receiver.Address, "STATE", true);
		}

		public override void setOpen()
		{
			onConsole?.Invoke("HomematicSwitch.setOpen:" + ID);
			Owner.setValue(this, Receiver.Address, "STATE", false);
		}
	}
}
