/*
 * Shows a smoke-detector channel as a relay with isOn meaning alarm. update prefers the numeric
 * SMOKE_DETECTOR_ALARM_STATUS and falls back to a boolean STATE, then copies isOn into state.
 */
using SOLNOTEC.BaseClass;
using System;

namespace SOLNOTEC.Devices
{
	public class HomematicSmoke :

		SOLNOTECRelayDevice,
		IHomematicDevice
	{
		private SOLNOTECHomematic owner;
		private HomematicState homematicState;
		private HomematicChannel channel;

		public HomematicSmoke(
			SOLNOTECHomematic owner,
			HomematicState state,
			HomematicChannel channel)
		{
			Owner = owner;
			State = state;
			Channel = channel;
			hasTransition = false;
			HomematicDevice.establish(this, owner, state, channel, state.nameOf(channel, false));
			update();
			isInitialized = true;
		}

		public string DeviceId { get { return ID; } }

		public SOLNOTECHomematic Owner { get { return owner; } private set { owner = value; } }

		public HomematicState State { get { return homematicState; } private set { homematicState = value; } }
		public HomematicChannel Channel { get { return channel; } private set { channel = value; } }

		public SOLNOTECBaseDevice Device { get { return this; } }

		/// <summary>
		/// Reports the relay as read-only. The class overrides no command methods.
		/// </summary>
		public override bool isReadOnly { get { return true; } }

		public override string ToString()
		{
			return string.Format(
				"relay.{0}[{1}](on:{2},v:{3})",
				ID, Name, isOn, isAvailable);
		}

		public void take(HomematicState state)
		{
			this.State = state;
			this.Channel = state.channel(Channel.Index) ?? this.Channel;
		}
		public void update()
		{
			onConsole?.Invoke("HomematicSmoke.update:" + ID);
			HomematicDevice.available(this);
			double? state = Channel.getDouble("SMOKE_DETECTOR_ALARM_STATUS");
			if (state != null)
				isOn = state.Value == 1 || state.Value == 3;
			else if (Channel.getBool("STATE") is bool alarm)
				isOn = alarm;
			// When neither parameter is present, isOn keeps its earlier value, but state is still
			// set from it.
			this.state = isOn ? SOLNOTECMoveState.high : SOLNOTECMoveState.low;
		}
	}
}
