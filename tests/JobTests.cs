/*
 * End-to-end tests, one per job of the program. Each starts a fresh App, drives it with
 * thermometer readings, raw serial text, page calls and mouse input, and checks the page calls
 * printed, the relay's lines, the database rows, the gateway's record file and the registry. The
 * shared Devices fixture supplies the scripts, and its settings are saved again before each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace com.bratanix.Tests
{
    /// <summary>
    /// One test a job, through FrigoAlarm.exe as it is started here (README), driven with readings
    /// and with the page's calls.
    /// </summary>
    public class JobTests : IClassFixture<Devices>
    {
        /// <summary>
        /// The IDs that Devices.Save gives to the first two thermometers.
        /// </summary>
        const string T1 = "1234567890AB", T2 = "ABCDEF123456";
        readonly Devices dev;

        /// <summary>
        /// xUnit makes a new instance for every test, so this Save resets settings that an earlier
        /// test changed.
        /// </summary>
        public JobTests(Devices dev)
        {
            this.dev = dev;
            dev.Save();
        }

        [Fact]
        public void Start_InitializesThePageWithTheSavedThermometersAndCreatesTheTables()
        {
            using (App app = new App())
            {
                // The line carries the thermometer settings as XML, checked by the asserts below.
                string init = app.Output.WaitFor("Initialize(");
                Assert.Contains("<ThermometerCount>3</ThermometerCount>", init);
                Assert.Contains("<ID>" + T1 + "</ID>", init);
                // Names come sorted by the ORDER BY.
                Assert.Equal(new[] { "LOGBOOK", "LOGBOOK2" },
                    App.Rows("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name"));
            }
        }

        [Fact]
        public void Readings_AreShownAndLoggedForKnownActiveThermometersOncePerRecordingSeconds()
        {
            using (App app = new App())
            {
                // A sample split across two ticks of the reader's timer.
                int from = app.Output.Count;
                app.Write("@\rI000000" + T1 + "00\rV0002");
                // The pause sends the two pieces at different times, so the reader must join them.
                Thread.Sleep(1500);
                app.Write("2600\r$\r");
                Assert.NotNull(app.Output.WaitFor("ThermoCount(\"" + T1 + "\",5.5)", from));
                app.Reading(T2, "-20.25");
                // Neither an unknown ID nor the third thermometer, saved with state 0, may be
                // logged.
                app.Reading("FFFFFFFFFFFF", "1");
                app.Reading("000000000003", "1");
                // Thermometer 2 was saved with 3600 recording seconds, so this second reading may
                // not add a row.
                app.Reading(T2, "-21");
                // Gives the program time to write before the table is read.
                Thread.Sleep(1000);
                Assert.Equal(new[] { "1|" + T1 + "|5.5", "2|" + T2 + "|-20.25" },
                    App.Rows("SELECT NUM, TID, TEMPERATURE FROM LOGBOOK ORDER BY rowid"));
            }
        }

        [Fact]
        public void Alarms_BeyondAWindowAtOnceBetweenLimitAndWindowAfterTheTimerAndOnlyOnce()
        {
            using (App app = new App())
            {
                int relay = dev.Relay.Count;
                // 15 lies above thermometer 1's high window of 12.
                app.Reading(T1, "15");
                Assert.NotNull(app.Output.WaitFor("ThermoAlarm(\"" + T1 + "\")"));
                Assert.NotNull(dev.Relay.WaitFor("ff 01 01", relay));
                // -12 lies between thermometer 2's high limit of -15 and its window of -10.
                app.Reading(T2, "-12");
                Assert.NotNull(app.Output.WaitFor("ThermoAlarm(\"" + T2 + "\")"));
                app.Reading(T1, "20");
                Thread.Sleep(1000);
                // The second reading beyond the window may not alarm again.
                Assert.Equal(1, app.Output.CountOf("ThermoAlarm(\"" + T1 + "\")"));
                // Polls for up to 10 seconds, 50 times 200 ms, for the sending result.
                for (int i = 0; i < 50 && App.Rows("SELECT DESCR FROM LOGBOOK2").Count == 0; i++) Thread.Sleep(200);
                Assert.Matches("^SMS Sending response: OK \\d+$", App.Rows("SELECT DESCR FROM LOGBOOK2")[0]);
                Assert.Contains("6900000000\tΥπέρβαση ορίου Θερμόμετρο: 1 Ψυγείο", File.ReadAllText(dev.SmsRecord));
            }
        }

        [Fact]
        public void Acknowledge_ReleasesTheRelayAndTheSavedThermometersStayAfterARestart()
        {
            using (App app = new App())
            {
                app.Reading(T1, "15");
                Assert.NotNull(app.Output.WaitFor("ThermoAlarm(\"" + T1 + "\")"));
                int relay = dev.Relay.Count;
                // The XML comes from settings with one name changed. The second Save puts the
                // registry back, so the restart can only show the new name if the page call saved
                // it.
                string xml = dev.Save(p => p.ThermometerParams.ThermometerArray[1].Name = "Freezer B").ThermometerParams.AsXml();
                dev.Save();
                // Line ends are removed because each input line is one call.
                app.Call("SaveThermometerParams", xml.Replace("\r", "").Replace("\n", ""));
                Assert.NotNull(dev.Relay.WaitFor("ff 01 00", relay));
            }
            using (App app = new App())
            {
                Assert.Contains("<Name>Freezer B</Name>", app.Output.WaitFor("Initialize("));
            }
        }

        // The dialog is driven with the mouse (xdotool) on the 1024x768 screen of the README's command.
        static void Dialog(string phone, bool ok)
        {
            // Gives the dialog time to open before the mouse is used.
            Thread.Sleep(5000);
            Xdotool("mousemove 660 466 click 1 sleep 0.5 click 1 sleep 0.5 key ctrl+a type " + phone);
            // The button position depends on ok.
            Xdotool("key Return sleep 0.5 mousemove " + (ok ? "712" : "786") + " 600 click 1");
        }

        static void Xdotool(string args)
        {
            Devices.Start("xdotool", args, false).WaitForExit();
        }

        /// <summary>
        /// Reads the registry as the program does, so each assert sees what the dialog saved.
        /// </summary>
        static string SavedPhone()
        {
            Params p = new Params(false, "FrigoAlarm");
            p.Load();
            return p.SMSPhone;
        }

        [Fact]
        public void Parameters_OkKeepsTheChangeAndReopensThePortsCancelKeepsTheOldValues()
        {
            using (App app = new App())
            {
                app.Call("CommParameters");
                Dialog("6922222222", false);
                // A reading after Cancel shows the program still runs.
                app.Reading(T2, "-20");
                Assert.Equal("6900000000", SavedPhone());

                app.Call("CommParameters");
                Dialog("6911111111", true);
                int relay = dev.Relay.Count;
                // The alarm reaching the relay shows the ports work again after OK.
                app.Reading(T1, "15");
                Assert.NotNull(dev.Relay.WaitFor("ff 01 01", relay));
                Assert.Equal("6911111111", SavedPhone());
                // Gives the SMS post time to reach the gateway's record file.
                Thread.Sleep(2000);
                Assert.Contains("6911111111\t", File.ReadAllText(dev.SmsRecord));
            }
        }

        [Fact]
        public void Report_WritesTheRowsOfTheThermometersAndTimesAskedForAndShowsThem()
        {
            using (App app = new App())
            {
                app.Reading(T1, "5.5");
                app.Reading(T2, "-20.25");
                Thread.Sleep(1000);
                string report = Path.Combine(Path.GetTempPath(), "report.htm");
                // Both bounds span today, written as yyyyMMddHHmmss.
                string day = DateTime.Now.ToString("yyyyMMdd");
                int from = app.Output.Count;
                // Only thermometer 2's row is expected, and not thermometer 1's 5.5.
                app.Call("Report", 2, 3, day + "000000", day + "235959", 0);
                Assert.NotNull(app.Output.WaitFor("loaded " + report, from));
                string html = File.ReadAllText(report);
                // [.,] accepts either decimal separator, so the check holds in any culture.
                Assert.Matches("<TD>2</TD><TD>-20[.,]25</TD>", html);
                Assert.DoesNotMatch("5[.,]5<", html);

                from = app.Output.Count;
                string tomorrow = DateTime.Now.AddDays(1).ToString("yyyyMMdd");
                // Bounds on tomorrow must give no rows.
                app.Call("Report", 1, 2, tomorrow + "000000", tomorrow + "235959", 0);
                Assert.NotNull(app.Output.WaitFor("loaded " + report, from));
                Assert.DoesNotMatch("<TD>[12]</TD>", File.ReadAllText(report));
                app.Call("HideBrowser");
                // "no method" is what the engine prints when the page object lacks a call. Two
                // seconds without it count as success.
                Assert.Null(app.Output.WaitFor("no method", from, 2));
            }
        }

        [Fact]
        public void Keyboard_CallOskStartsTheKeyboardAndClosingTheProgramEndsIt()
        {
            using (App app = new App())
            {
                app.Call("CallOSK");
                // Looks the keyboard up by process name.
                Func<bool> running = () => Process.GetProcessesByName("xvkbd").Length > 0;
                for (int i = 0; i < 50 && !running(); i++) Thread.Sleep(200);
                Assert.True(running());
                Assert.True(app.Exit());
                // After the exit, the keyboard must disappear within 2 seconds.
                for (int i = 0; i < 10 && running(); i++) Thread.Sleep(200);
                Assert.False(running());
            }
        }
    }
}
