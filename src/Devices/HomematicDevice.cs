/*
 * Sorts hub channel types into sets and builds the device objects that one hub device's channels
 * make up. create walks the channel list once per kind, so a single channel can yield several
 * objects, such as a switch and a sensor. It picks a command channel for each through target.
 * Every device gets its shared identity fields from establish, its availability from available,
 * and clamped values from unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public static class HomematicDevice
    {
        /// <summary>
        /// Maps a channel type to the type of the channel that takes its commands, and target uses
        /// it.
        /// </summary>
        public static readonly Dictionary<string, string> Receivers = new Dictionary<string, string>
        {
            { "KEY", "KEY_TRANSCEIVER" },
            { "DIMMER_MESSAGING", "KEY_TRANSCEIVER" },
            { "KEYMATIC", "KEY_TRANSCEIVER" },
            { "WINMATIC", "WINMATIC_RECEIVER" },
            { "DIMM", "DIMM_MESSAGING" }
        };

        public static readonly HashSet<string> Switches = new HashSet<string> { "SWITCH", "KEY" };
        public static readonly HashSet<string> Dimmers = new HashSet<string> { "DIMMER", "DIMMER_MESSAGING", "DIMM", "DIMM_MESSAGING" };
        public static readonly HashSet<string> Covers = new HashSet<string> { "BLIND", "KEYMATIC", "WINMATIC" };
        public static readonly HashSet<string> Thermostats = new HashSet<string> { "HEATING_CLIMATECONTROL_TRANSCEIVER", "FULLMATIC", "THERMOSTAT_TRANSCEIVER" };
        public static readonly HashSet<string> Contacts = new HashSet<string> { "SHUTTER_CONTACT_TRANSCEIVER", "SHUTTER_CONTACT_RECEIVER", "DOOR_SEN_TRANSCEIVER", "DOORLOCK_SENSOR" };
        public static readonly HashSet<string> Motions = new HashSet<string> { "MOTIONDETECTOR_TRANSCEIVER", "MOTIONDETECTOR_MESSAGING", "MOT_SENSOR" };
        public static readonly HashSet<string> Waters = new HashSet<string> { "WATER_DETECTION_TRANSCEIVER", "WEATHER" };
        public static readonly HashSet<string> Climates = new HashSet<string> { "ROOM_CLIMATECONTROL_TRANSCEIVER", "CLIMATECONTROL_REGULATOR", "CLIMATECONTROL_RT_TRANSCEIVER" };
        public static readonly HashSet<string> Meters = new HashSet<string> { "POWERMETER", "POWERMETER_MESSAGING" };
        public static readonly HashSet<string> Smokes = new HashSet<string> { "SMOKE_DETECTOR" };
        public static readonly HashSet<string> Locks = new HashSet<string> { "KEYMATIC", "DOORLOCK_MESSAGING" };
        public static readonly HashSet<string> Keys = new HashSet<string> { "KEY", "KEY_BLIND" };

        /// <summary>
        /// Keys is not checked here, so a KEY_BLIND channel, which is in no other set, counts as
        /// not read and create makes it a switch too.
        /// </summary>
        public static bool isRead(string type)
        {
            return Switches.Contains(type) || Dimmers.Contains(type) || Covers.Contains(type)
                || Thermostats.Contains(type) || Contacts.Contains(type) || Motions.Contains(type)
                || Waters.Contains(type) || Climates.Contains(type) || Meters.Contains(type)
                || Smokes.Contains(type) || Locks.Contains(type);
        }

        // the devices a Homematic device's channels make up
        public static List<IHomematicDevice> create(SOLNOTECHomematic owner, HomematicState s)
        {
            List<IHomematicDevice> d = new List<IHomematicDevice>();
            List<HomematicChannel> channels = s.channels();

            // Only the first thermostat channel is used.
            HomematicChannel thermostat = channels.FirstOrDefault(c => Thermostats.Contains(c.Type));
            if (thermostat != null) d.Add(new HomematicThermostat(owner, s, thermostat));

            // A KEY channel is both a switch and a key, and any unrecognised type also becomes a
            // switch. The several flag counts all of them.
            List<HomematicChannel> switches = channels.Where(c => Switches.Contains(c.Type) || !isRead(c.Type)).ToList();
            foreach (HomematicChannel c in switches) d.Add(new HomematicSwitch(owner, s, c, target(s, c), switches.Count > 1));

            List<HomematicChannel> dimmers = channels.Where(c => Dimmers.Contains(c.Type)).ToList();
            foreach (HomematicChannel c in dimmers) d.Add(new HomematicLight(owner, s, c, target(s, c), dimmers.Count > 1));

            List<HomematicChannel> covers = channels.Where(c => Covers.Contains(c.Type)).ToList();
            foreach (HomematicChannel c in covers) d.Add(new HomematicCover(owner, s, c, target(s, c), covers.Count > 1));
            // KEYMATIC is in both Covers and Locks, so such a channel gives a cover and a lock.
            foreach (HomematicChannel c in channels.Where(c => Locks.Contains(c.Type))) d.Add(new HomematicLock(owner, s, c));
            foreach (HomematicChannel c in channels.Where(c => Smokes.Contains(c.Type))) d.Add(new HomematicSmoke(owner, s, c));

            // has looks only at the readings present when create runs, so a channel that has not
            // yet reported ENERGY_COUNTER, CURRENT or POWER is not made a meter by them.
            List<HomematicChannel> meters = channels.Where(c => Meters.Contains(c.Type) || c.has("ENERGY_COUNTER") || c.has("CURRENT") || c.has("POWER")).ToList();
            foreach (HomematicChannel c in meters) d.Add(new HomematicSensor(owner, s, c, meters.Count > 1));
            // without a thermostat, climate channels become sensors
            if (thermostat == null)
                foreach (HomematicChannel c in channels.Where(c => Climates.Contains(c.Type) || c.has("CLIMATE") || c.has("ACTUAL_TEMPERATURE") || c.has("ACTUAL_HUMIDITY")))
                    d.Add(new HomematicSensor(owner, s, c, false));

            // Contact, motion and water channels, and any other channel with a STATE reading that
            // was not already made a device, become sensors.
            foreach (HomematicChannel c in channels.Where(c => (Contacts.Contains(c.Type) || Motions.Contains(c.Type) || Waters.Contains(c.Type) || c.has("STATE")) && !d.Any(x => x.DeviceId == c.Address)))
                d.Add(new HomematicSensor(owner, s, c, false));

            // the keys make one button device
            List<HomematicChannel> buttons = channels.Where(c => c.Type == "KEY" || c.Type == "KEY_BLIND").ToList();
            // All key channels go into one panel, in channel order, and none is made if there are
            // no keys.
            if (buttons.Count > 0) d.Add(new HomematicButtons(owner, s, buttons));

            return d;
        }

        // the channel that takes the commands, where the type has one
        private static HomematicChannel target(HomematicState state, HomematicChannel c)
        {
            // If the type has a receiver, next looks up a channel of that receiver type, and the
            // channel itself is used when none is found. Types without a receiver always use their
            // own channel.
            return Receivers.TryGetValue(c.Type, out string t) ? state.next(c, t) ?? c : c;
        }

        public static void establish(BaseClass.SOLNOTECBaseDevice device, SOLNOTECHomematic owner, HomematicState state, HomematicChannel channel, string name)
        {
            // Per-channel devices take the channel address, and whole-device objects such as the
            // button panel take the device address.
            device.ID = channel?.Address ?? state.Address;
            device.Name = name;
            device.Address = owner.Address;
            device.Manufacturer = "eQ-3";
            device.Model = state.Type;
            device.SerialNumber = state.Address;
            device.FirmwareVersion = state.Firmware;
            // Without polling, values change only when the hub reports them.
            device.hasPolling = false; // a device reports its own change
        }

        public static void available(IHomematicDevice d)
        {
            // Available needs all three conditions: the hub is online, and the device is neither
            // unreachable nor deleted.
            d.Device.isAvailable = d.Owner.isOnline && !d.State.Unreach && !d.State.Deleted;
        }

        public static double unit(double? v)
        {
            // null counts as 0. Example: 0.37 stays 0.37, 2 gives 1, and -1 gives 0.
            return Math.Max(0, Math.Min(1, v ?? 0));
        }
    }

    public class HomematicFault
    {
        private int code;
        public int Code { get => code; set => code = value; }

        private string text;
        public string Text { get => text; set => text = value; }

        public HomematicFault()
        {
        }

        public override string ToString()
        {
            return string.Format("HomematicFault() Code = {0} Text = {1}", Code, Text);
        }
    }
}
