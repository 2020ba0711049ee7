/*
 * One test for each feature, each against the CCU stand-in through the platform as the controller creates it.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Crestron.DeviceDrivers.SDK;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Homematic.Platform;
using Xunit;

namespace Tests
{
    [Collection("ports")]
    public class FeatureTests
    {
        [Fact]
        public void Settings_are_declared()
        {
            using var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            Assert.Equal(new[] { "IP", "TCPPort", "TestUsername", "TestPassword", "TLSEnable", "TLSPort", "AsLights", "NativeSensors", "TempScale" },
                platform.Configuration.Items.Select(x => x.Id));
        }

        [Fact]
        public void Good_login_links_and_passes_the_connection_test()
        {
            using var rig = new Rig();
            Assert.Empty(rig.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.TestConnection));
            Rig.Until(() => rig.Ccu.Callbacks.Contains("http://127.0.0.1:9293/homematic/"));
        }

        [Fact]
        public void Every_device_is_paired_under_its_kind_and_name()
        {
            using var rig = new Rig().Link();
            // Turns a wrapper's type name into its kind by deleting the prefix, so a type named
            // CPLLCSDKPairedLight yields "Light".
            string kind(string name) => rig[name].GetType().Name.Replace("CPLLCSDKPaired", string.Empty);
            Assert.Equal("Light", kind("Hall Dimmer"));
            Assert.Equal("Light", kind("Living Room Colour Light"));
            Assert.Equal("Switch", kind("Kitchen Light"));
            Assert.Equal("Outlet", kind("Office Outlet"));
            Assert.Equal("Shade", kind("Bedroom Blind"));
            Assert.Equal("Lock", kind("Front Door Lock"));
            // All three heating devices pair as HVAC, though the radiator later takes different
            // CCU keys and channel.
            Assert.Equal("HVAC", kind("Bathroom Heating"));
            Assert.Equal("HVAC", kind("Bedroom Radiator"));
            Assert.Equal("HVAC", kind("Study Heating"));
            Assert.Equal("Sensor", kind("Patio Door Contact"));
            Assert.Equal("Sensor", kind("Hall Motion Sensor"));
            Assert.Equal("Sensor", kind("Laundry Water Sensor"));
            // Of the sensors, only the smoke detector pairs as a binary sensor.
            Assert.Equal("BinarySensor", kind("Stairway Smoke Detector"));
            Assert.Equal("ButtonList", kind("Bedside Remote"));
            // The programs wrapper holds its names in one '|'-joined string, and the order is part
            // of the expectation.
            Assert.Equal("Evening|Night", Rig.State(rig["Programs"], "items"));
        }

        [Fact]
        public void Lights_follow_both_ways()
        {
            using var rig = new Rig().Link();
            // A level of 40 percent must reach the CCU as LEVEL 0.4 on channel 1, and the dimmer
            // must then report itself on.
            Assert.True(rig["Hall Dimmer"].Command("level", "40"));
            rig.Holds("LEQ0000001:1", "LEVEL", 0.4);
            Rig.Shows(rig["Hall Dimmer"], "on", true);
            // The other direction: a CCU value of 0.7 must show as level 70, compared as text.
            rig.Ccu.Set("LEQ0000001:1", "LEVEL", 0.7);
            Rig.Shows(rig["Hall Dimmer"], "level", 70);
            Assert.True(rig["Hall Dimmer"].Command("off", ""));
            // Holds compares invariant text, so the double 0 the CCU stores matches the expected
            // "0".
            rig.Holds("LEQ0000001:1", "LEVEL", 0);

            var colour = rig["Living Room Colour Light"];
            Assert.True(colour.Command("kelvin", "4000"));
            rig.Holds("LEQ0000002:1", "COLOR_TEMPERATURE", 4000);
            // The colour light accepts hue, but the plain dimmer below must refuse it with false.
            Assert.True(colour.Command("hue", "180"));
            Rig.Shows(colour, "hue", 180);
            Assert.False(rig["Hall Dimmer"].Command("hue", "180"));
        }

        [Fact]
        public void Locks_follow_both_ways()
        {
            using var rig = new Rig().Link();
            var door = rig["Front Door Lock"];
            // The lock's state is inverted: locked shows true at start, unlock writes STATE true,
            // and a CCU STATE of false shows locked again.
            Rig.Shows(door, "locked", true);
            Assert.True(door.Command("unlock", ""));
            rig.Holds("LEQ0000006:1", "STATE", true);
            Rig.Shows(door, "locked", false);
            rig.Ccu.Set("LEQ0000006:1", "STATE", false);
            Rig.Shows(door, "locked", true);
        }

        [Fact]
        public void Shades_move_stop_and_report()
        {
            using var rig = new Rig().Link();
            var blind = rig["Bedroom Blind"];
            // Shade percentages become fractions on channel 1: position 30 gives LEVEL 0.3 and
            // tilt 60 gives LEVEL_2 0.6.
            Assert.True(blind.Command("position", "30"));
            rig.Holds("LEQ0000005:1", "LEVEL", 0.3);
            Assert.True(blind.Command("tilt", "60"));
            rig.Holds("LEQ0000005:1", "LEVEL_2", 0.6);
            Assert.True(blind.Command("stop", ""));
            rig.Holds("LEQ0000005:1", "STOP", true);
            // Open writes LEVEL 1, and a CCU LEVEL of 0.0 must show both the closed state and
            // position 0.
            Assert.True(blind.Command("open", ""));
            rig.Holds("LEQ0000005:1", "LEVEL", 1);
            rig.Ccu.Set("LEQ0000005:1", "LEVEL", 0.0);
            Rig.Shows(blind, "state", "closed");
            Rig.Shows(blind, "position", 0);
        }

        [Fact]
        public void Thermostat_takes_half_degrees_modes_and_smart_modes()
        {
            using var rig = new Rig().Link();
            var heating = rig["Bathroom Heating"];
            // The first reading, 20.5, shows the initial ACTUAL_TEMPERATURE before any command.
            Rig.Shows(heating, "temperature", 20.5);
            // A setpoint of 22.3 is expected to land as 22.5 on channel 4, rounded to a half
            // degree.
            Assert.True(heating.Command("setpoint", "22.3"));
            rig.Holds("LEQ0000007:4", "SETPOINT", 22.5);
            Rig.Shows(heating, "smart", "Manual");
            Assert.True(heating.Command("smart", "Boost"));
            rig.Holds("LEQ0000007:4", "BOOST_MODE", true);
            Rig.Shows(heating, "smart", "Boost");
            Assert.True(heating.Command("smart", "Schedule"));
            Rig.Shows(heating, "smart", "Schedule");
            Assert.True(heating.Command("mode", "Off"));
            Rig.Shows(heating, "mode", "Off");
            Assert.True(heating.Command("mode", "Auto"));
            Rig.Shows(heating, "mode", "Auto");
            // Cool is not a mode this heating takes, so the command must return false.
            Assert.False(heating.Command("mode", "Cool"));
            rig.Ccu.Set("LEQ0000007:4", "ACTUAL_TEMPERATURE", 19.0);
            // 19.0 from the CCU shows as "19" because both sides are compared as invariant text.
            Rig.Shows(heating, "temperature", 19);

            var radiator = rig["Bedroom Radiator"];
            // The radiator takes the same half-degree rounding but on channel 1 and under
            // SET_POINT_TEMPERATURE, and mode Off writes SET_POINT_MODE 1.
            Assert.True(radiator.Command("setpoint", "22.3"));
            rig.Holds("LEQ0000013:1", "SET_POINT_TEMPERATURE", 22.5);
            Assert.True(radiator.Command("mode", "Off"));
            rig.Holds("LEQ0000013:1", "SET_POINT_MODE", 1);
            Rig.Shows(radiator, "mode", "Off");
        }

        [Fact]
        public void Sensors_report_with_native_kinds_and_smoke_trips()
        {
            // With NativeSensors on, each sensor must report its own kind instead of the generic
            // one RuleTests expects.
            using var rig = new Rig().Link(("NativeSensors", true));
            Rig.Shows(rig["Patio Door Contact"], "kind", "contactClosure");
            Rig.Shows(rig["Hall Motion Sensor"], "kind", "occupancy");
            Rig.Shows(rig["Laundry Water Sensor"], "kind", "water");
            // The motion sensor reports on channel 3, the water sensor on channel 1.
            rig.Ccu.Set("LEQ0000009:3", "MOTION", true);
            Rig.Shows(rig["Hall Motion Sensor"], "on", true);
            rig.Ccu.Set("LEQ0000010:1", "LEAK_DETECTED", true);
            Rig.Shows(rig["Laundry Water Sensor"], "on", true);
            // The smoke detector trips from a numeric alarm status of 1 rather than a bool.
            rig.Ccu.Set("LEQ0000011:1", "SMOKE_DETECTOR_ALARM_STATUS", 1);
            Rig.Shows(rig["Stairway Smoke Detector"], "on", true);
        }

        [Fact]
        public void Switches_and_outlets_follow_both_ways()
        {
            using var rig = new Rig().Link();
            // Switches and outlets both use STATE on channel 1, in both directions.
            Assert.True(rig["Kitchen Light"].Command("on", ""));
            rig.Holds("LEQ0000003:1", "STATE", true);
            rig.Ccu.Set("LEQ0000003:1", "STATE", false);
            Rig.Shows(rig["Kitchen Light"], "on", false);
            Assert.True(rig["Office Outlet"].Command("on", ""));
            rig.Holds("LEQ0000004:1", "STATE", true);
            rig.Ccu.Set("LEQ0000004:1", "STATE", false);
            Rig.Shows(rig["Office Outlet"], "on", false);
        }

        [Fact]
        public void Remote_keys_reach_the_button_list_and_its_presses_are_not_echoed()
        {
            using var rig = new Rig().Link();
            var remote = rig["Bedside Remote"];
            rig.Ccu.Press("LEQ0000012:2", true);
            Rig.Shows(remote, "pressed", 3);
            rig.Ccu.Press("LEQ0000012:1", false);
            Rig.Shows(remote, "pressed", 0);
            // Pressing button 4 from the driver must send PRESS_SHORT on channel 3.
            Assert.True(remote.Command("press", "4"));
            rig.Holds("LEQ0000012:3", "PRESS_SHORT", true);
            // After a second the pressed state must still be 0, so the driver's own press does not
            // come back as a key press.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(0, Rig.State(remote, "pressed"));
            // Button 1 maps to PRESS_LONG on channel 1.
            Assert.True(remote.Command("press", "1"));
            rig.Holds("LEQ0000012:1", "PRESS_LONG", true);
        }

        [Fact]
        public void Programs_run_and_follow_the_ccu_list()
        {
            using var rig = new Rig().Link();
            // Switching the kitchen light on first lets the test see program 1 switch it off.
            rig.Ccu.Set("LEQ0000003:1", "STATE", true);
            Rig.Shows(rig["Kitchen Light"], "on", true);
            Assert.True(rig["Programs"].Command("press", "1"));
            Rig.Shows(rig["Kitchen Light"], "on", false);

            rig.Ccu.AddProgram("Morning");
            // Calls the client's private refresh at once instead of waiting for its timer; the
            // list must come back sorted with the new name.
            rig.Tick("refreshPrograms");
            Rig.Shows(rig["Programs"], "items", "Evening|Morning|Night");
        }

        [Fact]
        public void Link_follows_deletes_outages_and_is_released()
        {
            using var rig = new Rig().Link();
            rig.Ccu.Delete("LEQ0000011");
            Rig.Shows(rig["Stairway Smoke Detector"], "available", false);

            rig.Ccu.Dispose();
            rig.Tick("keepAlive");
            Rig.Shows(rig["Hall Dimmer"], "available", false);
            rig.StartCcu();
            rig.Tick("keepAlive");
            Rig.Until(() => rig.Ccu.Callbacks.Count > 0, 30);
            Rig.Shows(rig["Hall Dimmer"], "available", true);
            Rig.Shows(rig["Programs"], "available", true);
            // After relinking, the programs wrapper must not have been paired a second time.
            Assert.Single(rig.Paired, x => x.Name == "Programs");

            rig.Platform.Dispose();
            Rig.Until(() => rig.Ccu.Callbacks.Count == 0);
            var listener = new TcpListener(IPAddress.Loopback, 9293);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void Debug_flag_and_firmware_are_read_from_the_controller()
        {
            var output = new StringWriter();
            var console = System.Console.Out;
            // Console output is captured to read the debug messages the platform prints.
            System.Console.SetOut(output);
            try
            {
                Directory.CreateDirectory("debug");
                // An empty file in the "debug" folder turns the debug flag on while the platform
                // is created.
                File.WriteAllText(Path.Combine("debug", "SOLNOTEC.SDK.Homematic"), string.Empty);
                using var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
                Assert.Contains("Debug flag set to ON", output.ToString());
                // Deleting the file must turn the flag off within 5 seconds, so the flag is
                // checked while running, not only at start.
                File.Delete(Path.Combine("debug", "SOLNOTEC.SDK.Homematic"));
                Rig.Until(() => output.ToString().Contains("Debug flag set to OFF"), 5);
            }
            finally { System.Console.SetOut(console); }

            Assert.True(SOLNOTECHomeVersion.atLeast(2, 8, true));
            CrestronConsole.Firmware = "2.8.1";
            Assert.Equal("2.8.1", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 8));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 9));
        }
    }
}
