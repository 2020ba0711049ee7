/*
 * Turns one sensor channel into a sensor device that can carry a binary state along with
 * temperature, humidity, illumination and power-meter readings. The constructor picks a kind from
 * the channel-type lists in HomematicDevice. It also sets the reading flags according to which
 * parameters the channel has. update then works out isOn by kind and copies it into state. Finally
 * it copies each numeric value that is present, converting the energy and current values.
 */
using SOLNOTEC.BaseClass;
using System;

namespace SOLNOTEC.Devices
{
	public class HomematicSensor :

		SOLNOTECSensorDevice,
		IHomematicDevice
	{
		private SOLNOTECHomematic owner;
		private HomematicState homematicState;
		private HomematicChannel channel;
		private HomematicSensorKind kind;

		public HomematicSensor(
			SOLNOTECHomematic owner,
			HomematicState state,
			HomematicChannel channel,
			bool several)
		{
			Owner = owner;
			State = state;
			Channel = channel;
			// Kinds are tested in this order, so a type that appears in both Contacts and Motions
			// becomes a contact.
			Kind =
				HomematicDevice.Contacts.Contains(channel.Type) ?
					HomematicSensorKind.contact :
				HomematicDevice.Motions.Contains(channel.Type) ?
					HomematicSensorKind.motion :
				HomematicDevice.Waters.Contains(channel.Type) ?
					HomematicSensorKind.water :
				HomematicSensorKind.none;
			// A custom name is a channel name that is not blank, does not end in ':index' and
			// differs from the device name. A meter channel without one gets '(sensor)' appended
			// to the name from nameOf.
			bool
				isMeter = HomematicDevice.Meters.Contains(channel.Type),
				customName =
					(channel.Name ?? "").Trim() != string.Empty &&
					!channel.Name.EndsWith(":" + channel.Index) &&
					channel.Name != state.Name;
			string prefix = state.nameOf(channel, several);
			HomematicDevice.establish(
				this, owner, state, channel,
				isMeter && !customName ? prefix + "(sensor)" : prefix);

			hasTransition = false;
			isCelsius = true;
			hasTemperature = channel.has("ACTUAL_TEMPERATURE") || channel.has("TEMPERATURE");
			hasHumidity = channel.has("HUMIDITY");
			hasLightLevel = channel.has("ILLUMINATION");
			powerMeter.hasPower = channel.has("POWER");
			powerMeter.hasEnergy = channel.has("ENERGY_COUNTER");
			powerMeter.hasAmperage = channel.has("CURRENT");
			powerMeter.hasVoltage = channel.has("VOLTAGE");
			powerMeter.hasFrequency = channel.has("FREQUENCY");

			update();
			isInitialized = true;
		}

		public string DeviceId { get { return ID; } }

		public SOLNOTECHomematic Owner { get { return owner; } private set { owner = value; } }

		public HomematicState State { get { return homematicState; } private set { homematicState = value; } }
		public HomematicChannel Channel { get { return channel; } private set { channel = value; } }

		public SOLNOTECBaseDevice Device { get { return this; } }

		public HomematicSensorKind Kind { get { return kind; } private set { kind = value; } }

		public override string ToString()
		{
			return string.Format(
				"sensor.{0}[{1}](kind:{2},on:{3},v:{4})",
				ID, Name, Kind, isOn, isAvailable);
		}

		public void take(HomematicState state)
		{
			this.State = state;
			this.Channel = state.channel(Channel.Index) ?? this.Channel;
		}
		public void update()
		{
			onConsole?.Invoke("HomematicSensor.update:" + ID);
			HomematicDevice.available(this);
			// lastSeen is refreshed on every update, whether or not any value changed.
			lastSeen = DateTime.Now;
			switch (Kind)
			{
				case HomematicSensorKind.contact:
					object state = Channel.get("STATE");
					// A boolean STATE is inverted. A non-boolean STATE sets isOn when it converts
					// to 0 or fails to convert, so both false and 0 give isOn true.
					if (state is bool stateB)
						isOn = !stateB;
					else if (state != null)
						isOn = (HomematicXmlRpc.toDouble(state) ?? 0) == 0;
					break;
				case HomematicSensorKind.motion:
					// MOTIONDETECTOR_MOTION_ALARM is used ahead of MOTION. If neither is present,
					// isOn keeps its earlier value.
					bool? motionAlarmState =
						Channel.getBool("MOTIONDETECTOR_MOTION_ALARM") ??
						Channel.getBool("MOTION");
					if (motionAlarmState != null)
						isOn = motionAlarmState.Value;
					break;
				case HomematicSensorKind.water:
					bool? leakDetectedState =
						Channel.getBool("LEAK_DETECTED");
					bool? waterPipeExtStateState =
						Channel.getBool("WATER_PIPE_EXThermostatControl_STATE");
					double? levelState =
						Channel.getDouble("STATE");
					// The boolean flags come first: if either is present, isOn is their OR, with a
					// missing flag counting as false. Only when both are missing is the numeric
					// STATE used, where 1 or more sets isOn, so 2 gives true and 0.5 gives false.
					if (leakDetectedState != null || waterPipeExtStateState != null)
						isOn = (leakDetectedState ?? false) || (waterPipeExtStateState ?? false);
					else if (levelState != null)
						isOn = levelState.Value >= 1D;
					break;
			}
			// state is copied from isOn for every kind, including none, where isOn keeps whatever
			// value it already had.
			this.state = isOn ? SOLNOTECMoveState.high : SOLNOTECMoveState.low;

			double? actual = Channel.getDouble("ACTUAL_TEMPERATURE");
			// ACTUAL_TEMPERATURE is preferred, and TEMPERATURE is read only when it is missing.
			double? measured = actual != null ? actual : Channel.getDouble("TEMPERATURE");
			if (hasTemperature && measured != null) temperature = measured.Value;
			double? humidityReading = Channel.getDouble("HUMIDITY");
			// Humidity and illumination are rounded to whole numbers, so 45.6 becomes 46.
			if (hasHumidity && humidityReading != null) humidity = (long)Math.Round(humidityReading.Value);
			double? illumination = Channel.getDouble("ILLUMINATION");
			if (hasLightLevel && illumination != null) lightLevel = (long)Math.Round(illumination.Value);

			double? power = Channel.getDouble("POWER");
			// These meter values are stored whenever the channel reports them; the powerMeter
			// has-flags are not consulted here.
			if (power != null) powerMeter.power = power.Value;
			double? energy = Channel.getDouble("ENERGY_COUNTER");
			// For example, an ENERGY_COUNTER of 2500 is stored as 2.5.
			if (energy != null) powerMeter.energy = energy.Value / 1000D; // Wh to kWh
			double? current = Channel.getDouble("CURRENT");
			if (current != null) powerMeter.amperage = current.Value / 1000D; // mA to A
			double? voltage = Channel.getDouble("VOLTAGE");
			if (voltage != null) powerMeter.voltage = voltage.Value;
			double? frequency = Channel.getDouble("FREQUENCY");
			if (frequency != null) powerMeter.frequency = frequency.Value;
		}
	}
}
