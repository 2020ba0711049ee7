/*
 * The rules, branches and error paths the features rest on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the "ports" collection so it never runs alongside the feature tests.
    /// </summary>
    [Collection("ports")]
    public class RuleTests
    {
        [Fact]
        public void XmlRpc_round_trips_values_and_reads_faults()
        {
            // The values cover escaping, int, double, bool, nil, a nested array and a struct, and
            // must come back equal after call and parseCall.
            var sent = new List<object> { "a<b&c", 42, 21.5, true, null, new List<object> { "x", 3 }, new Dictionary<string, object> { ["k"] = false } };
            var call = HomematicXmlRpc.parseCall(HomematicXmlRpc.call("event", sent.ToArray()));
            Assert.Equal("event", call.Item1);
            Assert.Equal(sent, call.Item2);

            // 3000000000 is beyond the range of an i4, yet it must parse as the double
            // 3000000000.0.
            Assert.Equal(3000000000.0, HomematicXmlRpc.parseResponse("<methodResponse><params><param><value><i4>3000000000</i4></value></param></params></methodResponse>"));
            // A value with no type tag is read as a string.
            Assert.Equal("plain", HomematicXmlRpc.parseResponse("<methodResponse><params><param><value>plain</value></param></params></methodResponse>"));
            var fault = Assert.IsType<HomematicFault>(HomematicXmlRpc.parseResponse(HomematicXmlRpc.fault(-2, "unknown")));
            Assert.Equal(-2, fault.Code);
            Assert.Equal("unknown", fault.Text);
            // A reply that is not XML-RPC gives null, and so does a call that is not XML.
            Assert.Null(HomematicXmlRpc.parseResponse(Encoding.UTF8.GetBytes("<html/>")));
            Assert.Null(HomematicXmlRpc.parseCall("not xml"));
        }

        [Fact]
        public void XmlRpc_text_is_read_as_numbers_and_flags()
        {
            Assert.Equal(0.5, HomematicXmlRpc.toDouble("0.5"));
            Assert.Equal(1.0, HomematicXmlRpc.toDouble(true));
            Assert.Null(HomematicXmlRpc.toDouble("half"));
            // toBool takes "TRUE" in any case but not "yes", and any number other than zero, such
            // as 0.1, as true.
            Assert.True(HomematicXmlRpc.toBool("TRUE"));
            Assert.False(HomematicXmlRpc.toBool("yes"));
            Assert.True(HomematicXmlRpc.toBool(0.1));
        }

        [Fact]
        public void Firmware_answers_are_parsed_with_either_prefix()
        {
            // Calls the private static parser by reflection; here the version follows a "CE3s : "
            // label on the second line, not the console's "RAD: f" answer.
            var parse = typeof(SOLNOTEC.License.SOLNOTECHomeVersion).GetMethod("parseFirmware", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var match = (System.Text.RegularExpressions.Match)parse.Invoke(null, new object[] { "Controller\r\nCE3s : 3.12.5 (build)" });
            // Group 1 holds the whole version, groups 2 and 3 the major and minor numbers.
            Assert.Equal(new[] { "3.12.5", "3", "12" }, new[] { match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value });
            Assert.False(((System.Text.RegularExpressions.Match)parse.Invoke(null, new object[] { "RAD: unknown" })).Success);
            // A null answer must give a failed match, not an exception.
            Assert.False(((System.Text.RegularExpressions.Match)parse.Invoke(null, new object[] { null })).Success);
        }

        [Fact]
        public void Link_errors_go_to_their_settings()
        {
            using var rig = new Rig();
            // A wrong password is reported on TestPassword.
            Assert.Equal(new[] { "TestPassword" }, rig.Apply(("TestPassword", "wrong")).Keys);
            // An unreachable port is reported on IP, not on TCPPort.
            Assert.Equal(new[] { "IP" }, rig.Apply(("TCPPort", 8199)).Keys);
            Assert.Empty(rig.Apply(("IP", " ")));
            Assert.DoesNotContain(rig.CcuLog, x => x.Contains("registered"));
            // After the failed attempts the same rig must still link.
            rig.Link();
        }

        [Fact]
        public void Tls_raises_port_80_to_443_and_default_ports_leave_the_bare_host()
        {
            var text = new System.IO.StringWriter();
            var console = System.Console.Out;
            // Synchronized, since the platform may print from other threads while the test reads
            // the text.
            System.Console.SetOut(System.IO.TextWriter.Synchronized(text));
            // The debug flag file makes the driver print its checkLogin calls, which the test
            // reads.
            string flag = System.IO.Path.Combine(System.IO.Directory.CreateDirectory("debug").FullName, "SOLNOTEC.SDK.Homematic");
            System.IO.File.WriteAllText(flag, string.Empty);
            try
            {
                using var rig = new Rig();
                // Port 80 with TLS is raised to 443 and, being the default, leaves the bare host;
                // nothing answers there, so the error is keyed IP.
                Assert.Equal(new[] { "IP" }, rig.Apply(("TCPPort", 80), ("TLSEnable", true)).Keys);
                // 443 without TLS is not the default port, so it stays in the host.
                rig.Apply(("TCPPort", 443));
                Rig.Until(() => text.ToString().Contains("checkLogin(host = 127.0.0.1, username = Admin, useTls = True)"));
                Rig.Until(() => text.ToString().Contains("checkLogin(host = 127.0.0.1:443, username = Admin, useTls = False)"));
            }
            finally
            {
                System.IO.File.Delete(flag);
                System.Console.SetOut(console);
            }
        }

        [Fact]
        public void A_tls_only_unit_asks_for_tls_and_links_with_it()
        {
            using var rig = new Rig(tls: true);
            // Key order is not fixed, so the keys are sorted before comparing; a TLS-only unit
            // must flag both TLS settings.
            Assert.Equal(new[] { "TLSEnable", "TLSPort" }, rig.Apply().Keys.OrderBy(x => x));
            rig.Link(("TLSEnable", true));
            Rig.Shows(rig["Hall Dimmer"], "available", true);
        }

        [Fact]
        public void A_taken_callback_port_is_reported()
        {
            // Binding 9293 on all addresses first makes the driver's callback listener fail.
            var listener = new TcpListener(IPAddress.Any, 9293);
            listener.Start();
            try
            {
                using var rig = new Rig();
                rig.Apply();
                // The failure is expected as a report, not as a step error.
                Rig.Until(() => { lock (rig.Reports) return rig.Reports.Any(x => x.Contains("port 9293 in use")); });
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void Callback_answers_listDevices_and_ignores_unknown_methods()
        {
            using var rig = new Rig().Link();
            using var http = new HttpClient();
            // Posts raw text to the driver's callback and waits for the reply synchronously.
            string post(string body) => http.PostAsync("http://127.0.0.1:9293/homematic/", new StringContent(body, Encoding.UTF8, "text/xml")).Result.Content.ReadAsStringAsync().Result;
            string id = rig.CcuLog.First(x => x.Contains("registered on BidCos-RF as ")).Split(" as ")[1];

            var known = Assert.IsType<List<object>>(HomematicXmlRpc.parseResponse(post(HomematicXmlRpc.call("listDevices", id))));
            Assert.Contains(known.OfType<Dictionary<string, object>>(), x => (string)x["ADDRESS"] == "LEQ0000001");
            // An unknown method is answered with an empty string, not a fault.
            Assert.Equal("", HomematicXmlRpc.parseResponse(post(HomematicXmlRpc.call("system.listMethods", id))));
            // A body that is not XML-RPC gets fault code -1.
            Assert.Equal(-1, Assert.IsType<HomematicFault>(HomematicXmlRpc.parseResponse(post("garbage"))).Code);
        }

        [Fact]
        public void Fahrenheit_shows_and_takes_degrees_f()
        {
            using var rig = new Rig().Link(("TempScale", "F"));
            var heating = rig["Bathroom Heating"];
            // 20.5 °C shows as 20.5 × 9/5 + 32 = 68.9 °F.
            Rig.Shows(heating, "temperature", 68.9);
            Assert.True(heating.Command("setpoint", "70"));
            // 70 °F is (70 − 32) × 5/9 ≈ 21.1 °C, which the half-degree rounding makes 21.
            rig.Holds("LEQ0000007:4", "SETPOINT", 21);
        }

        [Fact]
        public void Sensors_without_native_kinds_and_contacts_inverted()
        {
            using var rig = new Rig().Link();
            var contact = rig["Patio Door Contact"];
            // Without NativeSensors the kind is "none".
            Rig.Shows(contact, "kind", "none");
            // Contacts are inverted: on at start, off once STATE becomes true.
            Rig.Shows(contact, "on", true);
            rig.Ccu.Set("LEQ0000008:1", "STATE", true);
            Rig.Shows(contact, "on", false);
        }

        [Fact]
        public void Switches_pair_as_lights_when_asked()
        {
            using var rig = new Rig().Link(("AsLights", true));
            var kitchen = rig["Kitchen Light"];
            // With AsLights the switch pairs under the Light category yet still writes STATE on
            // channel 1.
            Assert.Equal(DeviceUxCategory.Light, kitchen.UxCategory);
            Assert.True(kitchen.Command("on", ""));
            rig.Holds("LEQ0000003:1", "STATE", true);
            Rig.Shows(kitchen, "on", true);
        }
    }
}
