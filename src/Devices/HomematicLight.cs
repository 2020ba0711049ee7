/*
 * Presents one light channel as a dimmable light that may also support colour and colour
 * temperature. Commands go to a receiver channel, which may be the same channel or a different
 * one. The constructor sets colour and CCT support from the parameters either channel reports,
 * then loads the first values through update. update reads LEVEL, COLOR, SATURATION and
 * COLOR_TEMPERATURE from whichever channel carries each one. Every command writes to the
 * receiver's address through the owner, as a single value or as one paramset so that several
 * parameters change together.
 */
using SOLNOTEC.BaseClass;
using System;

namespace SOLNOTEC.Devices
{
	public class HomematicLight :

		SOLNOTECLightDevice,
		IHomematicDevice
	{
		private SOLNOTECHomematic owner;
		private HomematicState state;
		private HomematicChannel channel;
		private HomematicChannel receiver;

		/// <summary>
		/// Holds the last positive level seen in update, and setOn sends it, so switching on
		/// returns to that level. It starts at 1, so a light that has not yet reported a positive
		/// level turns on at 1.
		/// </summary>
		private double onLevel = 1;

		public HomematicLight(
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
			HomematicDevice.establish(
				this, owner, state, channel, state.nameOf(channel, several));

			isDimmable = true;
			// Capability is checked on both channels because the channel that is read and the
			// receiver may expose different parameters.
			isColor = channel.has("COLOR") || receiver.has("COLOR");
			isCCT = channel.has("COLOR_TEMPERATURE") || receiver.has("COLOR_TEMPERATURE");
			cct.min = 2000;
			cct.max = 6500;
			// A light without colour is put in CCT mode even if it also lacks COLOR_TEMPERATURE.
			if (!isColor) Mode = SOLNOTECLightMode.cct;

			// The first values are read before isInitialized is set to true.
			update();
			isInitialized = true;
		}

		public string DeviceId { get { return ID; } }

		public SOLNOTECHomematic Owner { get { return owner; } private set { owner = value; } }

		public HomematicState State { get { return state; } private set { state = value; } }
		public HomematicChannel Channel { get { return channel; } private set { channel = value; } }
		public HomematicChannel Receiver { get { return receiver; } private set { receiver = value; } }

		public SOLNOTECBaseDevice Device { get { return this; } }

		public override string ToString()
		{
			return string.Format(
				"light.{0}[{1}](on:{2},I={3:F3},H={4:F3},S={5:F3},CCT={6},v:{7})",
				ID, Name, isOn, I, H, S, T, isAvailable);
		}

		public void take(HomematicState state)
		{
			this.State = state;
			// Each channel is looked up again by its index in the new snapshot. If that index is
			// missing, the old channel object is kept, so later reads use its old values rather
			// than null.
			this.Channel = state.channel(Channel.Index) ?? this.Channel;
			this.Receiver = state.channel(Receiver.Index) ?? this.Receiver;
		}
		public void update()
		{
			onConsole?.Invoke("HomematicLight.update:" + ID);
			HomematicDevice.available(this);

			double? level = Channel.getDouble("LEVEL");
			if (level.HasValue)
			{
				I = HomematicDevice.unit(level);
				isOn = I > 0;
				if (I > 0) onLevel = I;
			}

			// Each colour parameter comes from the main channel when it has that parameter, and
			// from the receiver otherwise.
			HomematicChannel source = Channel.has("COLOR") ? Channel : Receiver;
			double? color = source.getDouble("COLOR");
			source = Channel.has("SATURATION") ? Channel : Receiver;
			double? saturation = source.getDouble("SATURATION");
			// H and S change only when both COLOR and SATURATION have values.
			if (isColor && color != null && saturation != null)
			{
				// COLOR is divided by 360 and clamped to the range 0 to 1, so 180 gives 0.5 and
				// 400 gives 1.
				H = Math.Max(0, Math.Min(1, color.Value / 360D));
				S = HomematicDevice.unit(saturation);
			}

			source = Channel.has("COLOR_TEMPERATURE") ? Channel : Receiver;
			double? temperature = source.getDouble("COLOR_TEMPERATURE");
			if (isCCT && temperature != null && temperature > 0)
			{
				// On a colour light, a saturation above 0 means the reported colour temperature is
				// ignored. It is taken when saturation is 0 or missing, and 2700.6 becomes 2701.
				if (!isColor || (saturation ?? 0) <= 0)
					T = (int)Math.Round(temperature.Value);
			}
		}

		private void setLevel(double level)
		{
			// Every level write is clamped to the range 0 to 1, so 1.3 is sent as 1 and -0.2 as 0.
			Owner.setValue(this, Receiver.Address, "LEVEL", Math.Max(0, Math.Min(1, level)));
		}

		public override void setOn()
		{
			onConsole?.Invoke("HomematicLight.setOn:" + ID);
			setLevel(onLevel > 0 ? onLevel : 1);
		}

		public override void setOff()
		{
			onConsole?.Invoke("HomematicLight.setOff:" + ID);
			setLevel(0);
		}

		public override void setI()
		{
			onConsole?.Invoke(
			"HomematicLight.setI:" + ID + ":" + I);
			setLevel(I);
		}

		public override void setT()
		{
			onConsole?.Invoke(
				"HomematicLight.setT:" + ID + ":" + T);
			// Without CCT support nothing is sent. T is clamped to 2000 to 6500 and rounded, so
			// 7000 is sent as 6500.
			if (isCCT) Owner.setValue(
				this, Receiver.Address,
				"COLOR_TEMPERATURE", (int)Math.Round(
					Math.Max(cct.min, Math.Min(cct.max, T))));
		}

		public override void setTV()
		{
			onConsole?.Invoke(
				"HomematicLight.setTV:" + ID + ":" + T + ":" + I);
			// A light without CCT falls back to a write of the level alone.
			if (!isCCT)
			{
				setI();
				return;
			}
			// Colour temperature and level go in one paramset so that both apply together. They
			// are clamped the same way as in setT and setLevel.
			Owner.putParamset(this, Receiver.Address, new System.Collections.Generic.Dictionary<string, object> {
				{ "COLOR_TEMPERATURE", (int)Math.Round(Math.Max(cct.min, Math.Min(cct.max, T))) },
				{ "LEVEL", Math.Max(0, Math.Min(1, I)) }});
		}

		public override void setH()
		{
			onConsole?.Invoke("HomematicLight.setH:" + ID);
			setHSV();
		}
		public override void setS()
		{
			onConsole?.Invoke("HomematicLight.setS:" + ID);
			setHSV();
		}

		public override void setHSV()
		{
			onConsole?.Invoke(
				"HomematicLight.setHSV:" + ID + ":" + H + ":" + S + ":" + I);
			// A light without colour falls back to a write of the level alone.
			if (!isColor)
			{
				setI();
				return;
			}
			// H in the range 0 to 1 becomes whole degrees, and % 360 turns a full circle back to
			// 0. H=0.25 is sent as 90, and H=1 gives 360 and is sent as 0.
			Owner.putParamset(this, Receiver.Address, new System.Collections.Generic.Dictionary<string, object> {
				{ "COLOR", (int)Math.Round(Math.Max(0, Math.Min(1, H)) * 360) % 360 },
				{ "SATURATION", Math.Max(0, Math.Min(1, S)) },
				{ "LEVEL", Math.Max(0, Math.Min(1, I)) }});
		}
	}
}
