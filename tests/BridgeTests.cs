/*
 * Runs the built bridge end to end through Bridge: each test lists zero or more sensor lines for
 * the stub, may run setup, opens the program, sends commands and writes touches, then checks the
 * JSON events in the order they arrive. Most tests that open the program finish with Quit, which
 * first waits for any worker to let go. Registry checks read the values.xml files that setup
 * leaves in the Mono registry folder.
 */
using System;
using Xunit;

namespace PBFingerBridge.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// A device instance path, a tab, then the description; status reports the part after the
        /// tab, and the setup test builds its Enum key from the part before it.
        /// </summary>
        const string Sensor = "USB\\VID_1234&PID_0001\\5&1A2B\tGeneric Sensor";
        /// <summary>
        /// Ends in a backslash so a database GUID can be appended as the key name.
        /// </summary>
        const string Databases = @"SYSTEM\CurrentControlSet\Services\WbioSrvc\Databases\";
        const string SystemDatabase = "{6C1E2A47-3B58-4D92-A0F1-7E85C39B2D64}";
        const string PrivateDatabase = "{7B8E4C21-9A3D-4F5B-8C6E-2D1A0F9B3E57}";

        /// <summary>
        /// Setup must exit 0 before Open, and Open has already consumed the first status event; the
        /// caller disposes the bridge.
        /// </summary>
        static Bridge Ready()
        {
            var bridge = new Bridge(Sensor);
            Assert.Equal(0, bridge.Setup().ExitCode);
            bridge.Open();
            return bridge;
        }

        [Fact]
        public void Status_tells_whether_a_sensor_is_found_and_ready()
        {
            // With no unit lines the stub lists no sensor, so the first status has deviceFound
            // false.
            using (var none = new Bridge())
            {
                Assert.False(none.Open().GetProperty("deviceFound").GetBoolean());
                none.Quit();
            }
            using (var bridge = new Bridge(Sensor))
            {
                var before = bridge.Open();
                Assert.True(before.GetProperty("deviceFound").GetBoolean());
                Assert.False(before.GetProperty("ready").GetBoolean());
                Assert.Equal("Generic Sensor", before.GetProperty("description").GetString());
                bridge.Quit();

                // Before setup the sensor is found but not ready; reopening after setup shows
                // ready and sessionOk.
                bridge.Setup();
                bridge.Open();
                // Open consumed the startup status, so this command yields a second one.
                bridge.Send("status");
                var after = bridge.Expect("status");
                Assert.True(after.GetProperty("ready").GetBoolean());
                Assert.True(after.GetProperty("sessionOk").GetBoolean());
                bridge.Quit();
            }
        }

        [Fact]
        public void Status_prefers_the_known_sensor_to_the_first_one_listed()
        {
            // The preferred sensor is listed second yet its description is the one reported, so
            // the choice does not follow list order.
            using (var bridge = new Bridge(Sensor, "USB\\VID_2541&PID_0236\\6&3C4D\tPreferred Sensor"))
                Assert.Equal("Preferred Sensor", bridge.Open().GetProperty("description").GetString());
        }

        [Fact]
        public void Setup_registers_the_private_database_once_and_needs_a_sensor()
        {
            using (var bridge = new Bridge(Sensor))
            {
                var first = bridge.Setup();
                Assert.Equal(0, first.ExitCode);
                Assert.Contains("setup ok", first.Output);
                // The private database must carry the same Attributes and Format values as the
                // system database.
                foreach (var name in new[] { "Attributes", "Format" })
                    Assert.Equal(bridge.Registry(Databases + SystemDatabase, name), bridge.Registry(Databases + PrivateDatabase, name));
                // Configuration 0 keeps the system database and configuration 1 is pointed at the
                // private one.
                var configurations = @"SYSTEM\CurrentControlSet\Enum\USB\VID_1234&PID_0001\5&1A2B\Device Parameters\WinBio\Configurations\";
                Assert.Equal(PrivateDatabase, bridge.Registry(configurations + "1", "DatabaseId"));
                Assert.Equal(SystemDatabase, bridge.Registry(configurations + "0", "DatabaseId"));

                // A second run still exits 0 but reports "already configured" instead of
                // registering again.
                var second = bridge.Setup();
                Assert.Equal(0, second.ExitCode);
                Assert.Contains("already configured", second.Output);
            }
            using (var none = new Bridge())
                Assert.Equal(3, none.Setup().ExitCode);
        }

        [Fact]
        public void Enroll_reports_each_touch_and_the_template_once_new()
        {
            using (var bridge = Ready())
            {
                bridge.Send("enroll 7");
                // A "-" line is a rejected touch: events follow touch order, so one good progress
                // comes first, then one with good false and a nonzero reject.
                bridge.Touch("thumb", "-");
                Assert.True(bridge.Expect("enrollProgress").GetProperty("good").GetBoolean());
                var rejected = bridge.Expect("enrollProgress");
                Assert.False(rejected.GetProperty("good").GetBoolean());
                Assert.NotEqual(0, rejected.GetProperty("reject").GetInt32());
                bridge.Touch("thumb", "thumb", "thumb");
                // The rejected touch does not count, so the next three good touches report 2 to 4
                // and only the fourth has done true.
                for (int i = 2; i <= 4; i++) Assert.Equal(i == 4, bridge.Expect("enrollProgress").GetProperty("done").GetBoolean());
                var done = bridge.Expect("enrollDone");
                Assert.Equal(4, done.GetProperty("subFactor").GetInt32());
                Assert.True(done.GetProperty("isNew").GetBoolean());

                // Enrolling the same finger again returns the same identity with isNew false.
                var again = bridge.Enroll("enroll 7", "thumb");
                Assert.Equal(done.GetProperty("identity").GetString(), again.GetProperty("identity").GetString());
                Assert.False(again.GetProperty("isNew").GetBoolean());

                // Ask retries while the previous worker still answers busy, so the error comes
                // from the bad enroll arguments themselves.
                Assert.StartsWith("begin failed: ", bridge.Ask("enroll 1 11", "enrollError").GetProperty("message").GetString());
                bridge.Quit();
            }
        }

        [Fact]
        public void Identify_names_an_enrolled_finger_and_not_an_unknown_one()
        {
            using (var bridge = Ready())
            {
                var enrolled = bridge.Enroll("enroll 2", "index");
                bridge.Ask("identify", "identifyStarted");
                // One touch per event: the enrolled index is identified, the pinky is not, and
                // identification keeps running until stop.
                bridge.Touch("index", "pinky");
                var known = bridge.Expect("identified");
                Assert.Equal(enrolled.GetProperty("identity").GetString(), known.GetProperty("identity").GetString());
                Assert.Equal(2, known.GetProperty("subFactor").GetInt32());
                Assert.Equal("0x80098003", bridge.Expect("identifyUnknown").GetProperty("code").GetString());
                bridge.Send("stop");
                bridge.Expect("identifyStopped");
                bridge.Quit();
            }
        }

        [Fact]
        public void Delete_forgets_an_enrolled_template_and_refuses_others()
        {
            using (var bridge = Ready())
            {
                string identity = bridge.Enroll("enroll 1", "thumb").GetProperty("identity").GetString();
                // A malformed id and an unknown GUID both answer deleteDone with ok false rather
                // than an error event.
                Assert.False(bridge.Ask("delete not-a-guid", "deleteDone").GetProperty("ok").GetBoolean());
                Assert.False(bridge.Ask("delete " + Guid.NewGuid(), "deleteDone").GetProperty("ok").GetBoolean());
                Assert.True(bridge.Ask("delete " + identity, "deleteDone").GetProperty("ok").GetBoolean());
                // After deletion the same finger is no longer recognised.
                bridge.Ask("identify", "identifyStarted");
                bridge.Touch("thumb");
                bridge.Expect("identifyUnknown");
                bridge.Send("stop");
                bridge.Expect("identifyStopped");
                bridge.Quit();
            }
        }

        [Fact]
        public void Stop_cancels_an_enrollment_that_refuses_other_commands()
        {
            using (var bridge = Ready())
            {
                bridge.Send("enroll 3");
                bridge.Touch("-");
                bridge.Expect("enrollProgress");
                // While an enrollment is in progress, another command is refused with busy; only
                // stop ends it, with enrollCanceled.
                bridge.Send("identify");
                bridge.Expect("busy");
                System.Threading.Thread.Sleep(300);
                bridge.Send("stop");
                bridge.Expect("enrollCanceled");
                bridge.Quit();
            }
        }
    }
}
