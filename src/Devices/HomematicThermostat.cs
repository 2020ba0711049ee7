/*
 * Wraps one HomeMatic thermostat channel as an HVAC device. The constructor fixes the ranges and
 * mode lists, and update() copies the channel's data points into the device's temperature,
 * humidity, set point and mode fields. Commands go the other way through the owner's setValue and
 * putParamset, and the data point names depend on whether the channel is the IP type. take() swaps
 * in a newer state snapshot, and update() must run afterwards before the device fields reflect it.
 * Commands leave the local fields alone; those change only when update() reads the channel again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using Crestron.RAD.Common.Enums;

namespace SOLNOTEC.Devices
	{
		public class HomematicThermostat : CPLLCHVACDevice, IHomematicDevice
			{
				public const string cSchedule = "Schedule";
				public const string cManual = "Manual";
				public const string cBoost = "Boost";

				public const double cOffTemp = 4.5;
				public const double cMin = 5.0;
				public const double cMax = 30.5;

				private SOLNOTECHomematic owner;
				private HomematicState state;
				private HomematicChannel channel;

				/// <summary>
				/// Owner, state and channel are stored before establish and update run, because
				/// update reads this.Channel and this.State. hasCurrentTemp starts false and is set
				/// only once the channel reports ACTUAL_TEMPERATURE.
				/// </summary>
				public HomematicThermostat( SOLNOTECHomematic owner, HomematicState state, HomematicChannel channel )
				{
					updateOwner( owner );
					updateState( state );
					updateChannel( channel );

					HomematicDevice.establish( this, owner, state, channel, state.nameOf( channel, false ) );

					isCentigrade = true;
					hasThermostat = true;
					useSingleSetPoint = true;
					hasCurrentTemp = false;

					currentMode = Constants.cOffMode;
					modes.Add( Constants.cOffMode, "Off" );
					modes.Add( Constants.cAutoMode, "Auto" );

					smartModes.Add( cSchedule, "Schedule" );
					smartModes.Add( cManual, "Manual" );
					smartModes.Add( cBoost, "Boost" );

					// Both ranges use 5.0 to 30.5 in 0.5 steps, which matches quantize, so heat
					// and auto always show the same set point.
					foreach ( var range in new[] { this.heat, this.auto } )
					{
						range.min = cMin;
						range.max = cMax;
						range.step = 0.5;
					}

					update();
					isInitialized = true;
				}

				public string DeviceId => this.ID;

				public SOLNOTECHomematic Owner => this.owner;
				private void updateOwner( SOLNOTECHomematic value ) => this.owner = value;

				public HomematicState State => this.state;
				private void updateState( HomematicState value ) => this.state = value;

				public HomematicChannel Channel => this.channel;
				private void updateChannel( HomematicChannel value ) => this.channel = value;

				public SOLNOTECBaseDevice Device => this;
				public bool isIP => this.State.Type == "HmIP-eTRV-2";

				private string targetDataPoint()
				{
					return this.isIP ? "SET_POINT_TEMPERATURE" : "SETPOINT";
				}

				public override string ToString()
				{
					return string.Format( "[HomematicThermostat] {{ ID: {0}, Name: {1}, currentMode: {2}, currentSmart: {3} currentTemp: {4} setPoint: {5} available: {6} }}", this.ID, this.Name, this.currentMode, this.currentSmart, this.currentTemp, this.heat.value, this.isAvailable );
				}

				public void take( HomematicState state )
				{
					this.updateState( state );
					// Looks up the channel with the same index in the new state. If the new state
					// lacks it, the previous channel object is kept.
					this.updateChannel( state.channel( this.Channel.Index ) ?? this.Channel );
				}

				/// <summary>
				/// Checks this channel's HUMIDITY and then its ACTUAL_HUMIDITY. After that it
				/// checks every other channel whose address starts with the state's serial, and
				/// returns the first value found, or null if there is none.
				/// </summary>
				private double? humidityValue()
				{
					double? value = this.Channel.getDouble( "HUMIDITY" );
					if ( value.HasValue ) return value;
					value = this.Channel.getDouble( "ACTUAL_HUMIDITY" );
					if ( value.HasValue ) return value;

					foreach ( var channel in this.State.channels().Where( c => c.Address.StartsWith( this.State.getSerial() ) && c.Address != this.Channel.Address ) )
					{
						value = channel.getDouble( "HUMIDITY" );
						if ( value.HasValue ) return value;
						value = channel.getDouble( "ACTUAL_HUMIDITY" );
						if ( value.HasValue ) return value;
					}

					return null;
				}

				public void update()
				{
					this.onConsole?.Invoke( "[HomematicThermostat.update] " + this.ID );

					HomematicDevice.available( this );

					// hasCurrentTemp and hasHumidity are only ever set here and never cleared, so
					// when a reading goes missing the last value stays.
					var actual = this.Channel.getDouble( "ACTUAL_TEMPERATURE" );
					if ( actual.HasValue )
					{
						this.currentTemp = actual.Value;
						this.hasCurrentTemp = true;
					}

					var humidity = this.humidityValue();
					if ( humidity.HasValue )
					{
						this.humidity = humidity.Value;
						this.hasHumidity = true;
					}

					// Target temperature: HM-IP reports it on SET_POINT_TEMPERATURE; HM-TC posts it on SETPOINT.
					var target = this.Channel.getDouble( this.targetDataPoint() );
					if ( target.HasValue )
					{
						// The clamp is for display only. For example, a reported 4.5 shows as 5.0,
						// while the raw target is still used for the off test below.
						this.heat.value = Math.Max( cMin, Math.Min( cMax, target.Value ) );
						this.auto.value = this.heat.value;
					}

					// The IP type reads SET_POINT_MODE and falls back to MANU_MODE; if neither is
					// present, mode is 0. The double is truncated to int.
					var mode = (int) ( ( this.isIP ? this.Channel.getDouble( "SET_POINT_MODE" ) : null ) ?? this.Channel.getDouble( "MANU_MODE" ) ?? 0 );
					var boost = this.isIP ? this.Channel.getBool( "BOOST_MODE" ) == true : mode == 3;
					// Off means manual mode with a set point at or below 4.5. For example, mode 1
					// with target 4.5 gives Off, isOn false and smart mode Manual. With no target,
					// cMin stands in, so the device counts as on.
					var off = mode == 1 && ( target ?? cMin ) <= cOffTemp;

					this.acMode = off ? Constants.cOffMode : Constants.cAutoMode;
					this.currentMode = this.acMode;
					this.isOn = !off;
					// Boost takes priority over mode. Mode 1 without boost is Manual, and any
					// other value is Schedule.
					this.currentSmart = boost ? cBoost : mode == 1 ? cManual : cSchedule;
				}

				/// <summary>
				/// On the IP type, mode 1 and the temperature go in one paramset, so the set point
				/// arrives together with the switch to manual. The other type only writes SETPOINT.
				/// </summary>
				private void send( double value )
				{
					if ( this.isIP )
					{
						this.Owner.putParamset( this, this.Channel.Address, new Dictionary<string, object>() { { "SET_POINT_MODE", 1 }, { "SET_POINT_TEMPERATURE", value } } );
					}
					else
					{
						this.Owner.setValue( this, this.Channel.Address, "SETPOINT", value );
					}
				}

				/// <summary>
				/// Hands control back to the device's schedule: SET_POINT_MODE 0 on the IP type,
				/// AUTO_MODE true otherwise.
				/// </summary>
				private void resume()
				{
					if ( this.isIP )
					{
						this.Owner.setValue( this, this.Channel.Address, "SET_POINT_MODE", 0 );
					}
					else
					{
						this.Owner.setValue( this, this.Channel.Address, "AUTO_MODE", true );
					}
				}

				// Homematic thermostats step the set point in half degrees.
				private double quantize( double value )
				{
					// Doubles the value, rounds it to a whole number, halves it, then clamps it;
					// for example, 21.3 gives 21.5 and 35 gives 30.5. Math.Round rounds midpoints
					// to even, so 21.25 gives 21.0.
					return Math.Max( cMin, Math.Min( cMax, Math.Round( value * 2.0 ) / 2.0 ) );
				}

				public override void sendModeCommand( string mode )
				{
					this.onConsole?.Invoke( "[HomematicThermostat.sendModeCommand] " + this.ID + ":" + mode );

					// cOffTemp is sent unquantized because quantize would raise 4.5 to 5.0, and
					// update would then not read the device as off. Modes other than Off and Auto
					// are ignored.
					if ( mode == Constants.cOffMode ) this.send( cOffTemp );
					else if ( mode == Constants.cAutoMode ) this.resume();
				}

				public override void sendSmartCommand( string command )
				{
					this.onConsole?.Invoke( "[HomematicThermostat.sendSmartCommand] " + this.ID + ":" + command );

					// Manual resends the current set point through send, which on the IP type also
					// switches the mode to manual. Boost writes BOOST_MODE on either type. Unknown
					// commands are ignored.
					if ( command == cSchedule ) this.resume();
					else if ( command == cManual ) this.send( this.quantize( this.heat.value ) );
					else if ( command == cBoost ) this.Owner.setValue( this, this.Channel.Address, "BOOST_MODE", true );
				}

				public override void setHeatTemp( double temp )
				{
					this.onConsole?.Invoke( string.Format( "[HomematicThermostat.setHeatTemp] {0} {1}", this.ID, temp ) );
					// Writes only the quantized set point data point, with no mode value.
					// heat.value stays as it was until update reads the channel again.
					this.Owner.setValue( this, this.Channel.Address, this.targetDataPoint(), this.quantize( temp ) );
				}

				public override void setAutoTemp( double temp )
				{
					this.onConsole?.Invoke( string.Format( "[HomematicThermostat.setAutoTemp] {0} {1}", this.ID, temp ) );
					// Delegates to setHeatTemp, so the auto and heat set points are one value on
					// the device.
					this.setHeatTemp( temp );
				}
			}
	}
