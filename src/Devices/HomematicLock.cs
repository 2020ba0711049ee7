/*
 * Presents one lock channel as a lock device, using one of two value schemes chosen by the channel
 * type. For the HM-Sec-Key type it reads LOCK_STATE and writes LOCK_TARGET_LEVEL. For other types
 * it reads and writes a boolean STATE in which true means unlocked. Open and close map onto unlock
 * and lock.
 */
using SOLNOTEC.BaseClass;
using System;

namespace SOLNOTEC.Devices
{
	public class HomematicLock :

		SOLNOTECLockDevice,
		IHomematicDevice
	{
		private SOLNOTECHomematic owner;
		private HomematicState homematicState;
		private HomematicChannel channel;

		public HomematicLock(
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
		/// Selects the parameter scheme that update, setLock and setUnlock use.
		/// </summary>
		public bool isIP { get { return Channel.Type == "HM-Sec-Key"; } }

		public override string ToString()
		{
			return string.Format(
				"lock.{0}[{1}](on:{2},v:{3})",
				ID, Name, isOn, isAvailable);
		}

		public void take(HomematicState state)
		{
			this.State = state;
			this.Channel = state.channel(Channel.Index) ?? this.Channel;
		}
		public void update()
		{
			onConsole?.Invoke("HomematicLock.update:" + ID);
			HomematicDevice.available(this);
			// A LOCK_STATE of 1 reads as locked (isOn true) and 2 as unlocked; any other value, or
			// no value, gives null. In the STATE scheme the value is inverted, so a STATE of false
			// reads as locked.
			bool? on =
				this.isIP ?
					Channel.getDouble("LOCK_STATE") == 1 ? true :
					Channel.getDouble("LOCK_STATE") == 2 ? false :
					(bool?)null :
				Channel.getBool("STATE") is bool lockState ?
					!lockState :
				(bool?)null;
			// An unrecognised reading leaves isOn and state as they were.
			if (on == null) return;
			isOn = on.Value;
			state = isOn ? SOLNOTECMoveState.high : SOLNOTECMoveState.low;
		}

		public override void setLock()
		{
			onConsole?.Invoke("HomematicLock.setLock:" + ID);
			// LOCK_TARGET_LEVEL 0 locks and STATE false locks, which matches how update reads each
			// scheme.
			if (isIP)
				Owner.setValue(this, Channel.Address, "LOCK_TARGET_LEVEL", 0);
			else
				Owner.setValue(this, Channel.Address, "STATE", false);
		}

		public override void setUnlock()
		{
			onConsole?.Invoke("HomematicLock.setUnlock:" + ID);
			if (isIP)
				Owner.setValue(this, Channel.Address, "LOCK_TARGET_LEVEL", 1);
			else
				Owner.setValue(this, Channel.Address, "STATE", true);
		}

		public override void setClose()
		{
			setLock();
		}

		public override void setOpen()
		{
			setUnlock();
		}
	}
}
