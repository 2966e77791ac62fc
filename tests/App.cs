/*
 * Test harness for running the program as a child process. Lines collects text that a process
 * prints, from its reader threads, and lets the test thread block until a line with a given prefix
 * appears. Devices is a class fixture. It parks the current user's settings, starts the
 * serial-line setup, the relay script and the SMS gateway script, and can save a known set of
 * settings. App starts the program with the stub browser engine, so its script calls arrive in
 * Output and the test can send page calls through standard input. Tests should use one Devices for
 * a whole class and create a new App per test.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace com.bratanix.Tests
{
    /// <summary>
    /// Lines that a process prints, waited on as they come.
    /// </summary>
    public sealed class Lines
    {
        /// <summary>
        /// The list is also the monitor for Wait and PulseAll, so each member locks on it.
        /// </summary>
        readonly List<string> all = new List<string>();

        public void Add(string line)
        {
            // Async process readers pass null at end of stream; it is dropped, so the list never
            // holds null.
            if (line == null) return;
            lock (all)
            {
                all.Add(line);
                // Wakes every WaitFor that is blocked, so each can rescan from where it stopped.
                Monitor.PulseAll(all);
            }
        }

        public int Count
        {
            get { lock (all) return all.Count; }
        }

        public int CountOf(string line)
        {
            // Counts exact matches only, unlike WaitFor's prefix test.
            lock (all) return all.FindAll(l => l == line).Count;
        }

        /// <summary>The first line from index on that starts with prefix, or null after the time-out.</summary>
        public string WaitFor(string prefix, int from = 0, int seconds = 30)
        {
            // The deadline is fixed once, so wakes for lines that don't match never extend it.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            lock (all)
            {
                // The index survives each wait, so lines already checked are not scanned again.
                // Passing from as the Count taken before an action makes an older identical line
                // not count.
                for (int i = from; ; )
                {
                    for (; i < all.Count; i++)
                    {
                        if (all[i].StartsWith(prefix)) return all[i];
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero) return null;
                    // Wait releases the lock so Add can run. It returns on a pulse or at the
                    // deadline, and the loop checks the new lines and the time again.
                    Monitor.Wait(all, left);
                }
            }
        }
    }

    /// <summary>
    /// The stand-ins of the README's command for running here: the serial lines, the relay (its
    /// commands in Relay) and the SMS gateway (user and password "frigo", messages in SmsRecord).
    /// The current user's FrigoAlarm settings are set aside while the tests run.
    /// </summary>
    public sealed class Devices : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four folders up from the test output folder.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Dir, "../../../../stubs"));
        /// <summary>
        /// The place where Mono keeps the current user's registry under the home folder.
        /// </summary>
        static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            ".mono/registry/CurrentUser/software/frigoalarm");

        public readonly Lines Relay = new Lines();
        public readonly string SmsRecord = Path.GetTempFileName();
        public readonly string SmsUrl;
        readonly Process relay, gateway;

        public Devices()
        {
            // Moved aside so the tests start from what Save writes. Dispose deletes the test copy
            // and moves this one back.
            if (Directory.Exists(Settings)) Directory.Move(Settings, Settings + ".saved");
            // Runs to completion before the relay and the gateway start.
            Start("sh", Stubs + "/serial-lines.sh", false).WaitForExit();
            // -u makes the script's output unbuffered, so each line reaches Relay when it is
            // printed rather than when a buffer fills.
            relay = Start("python3", "-u " + Stubs + "/relay.py /tmp/frigo/relay", true);
            relay.OutputDataReceived += (s, e) => Relay.Add(e.Data);
            relay.BeginOutputReadLine();
            // Port 0 asks the system for any free port. The listener stops again so the gateway
            // can bind it.
            int port = FreePort();
            // Arguments, in order: port, user, password and the file the gateway records messages
            // in.
            gateway = Start("python3", string.Format("{0}/sms-gateway.py {1} frigo frigo {2}", Stubs, port, SmsRecord), false);
            SmsUrl = string.Format("http://127.0.0.1:{0}/sms", port);
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Redirection needs UseShellExecute false. Only the relay's output is read; the others
        /// print to the test's own console.
        /// </summary>
        public static Process Start(string file, string args, bool output)
        {
            ProcessStartInfo si = new ProcessStartInfo(file, args);
            si.UseShellExecute = false;
            si.RedirectStandardOutput = output;
            return Process.Start(si);
        }

        /// <summary>Saves the settings the tests start from, as the parameters dialog and the page do.</summary>
        public Params Save(Action<Params> change = null)
        {
            Params p = new Params(false, "FrigoAlarm");
            p.InReaderPort = "/tmp/frigo/in";
            p.OutPort = "/tmp/frigo/out";
            p.SMSUrl = SmsUrl;
            p.SMSUser = "frigo";
            p.SMSPassword = "frigo";
            p.SMSPhone = "6900000000";
            ThermometerParams t = p.ThermometerParams;
            t.ThermometerCount = 3;
            // Arguments follow Set's parameter order: state, ID, name, low limit, low window, high
            // limit, high window, recording seconds.
            Set(t.ThermometerArray[0], 1, "1234567890AB", "Ψυγείο", 2, -1, 8, 12, 0);
            t.ThermometerArray[0].SMSAlarm = t.ThermometerArray[0].PortAlarm = t.ThermometerArray[0].SoundAlarm = true;
            Set(t.ThermometerArray[1], 1, "ABCDEF123456", "Καταψύκτης", -30, -35, -15, -10, 3600);
            Set(t.ThermometerArray[2], 0, "000000000003", "Off", 0, -5, 5, 10, 0);
            if (change != null) change(p);
            p.Save();
            return p;
        }

        static void Set(Thermometer th, int state, string id, string name, decimal low, decimal lowWindow,
                        decimal high, decimal highWindow, int recordingSeconds)
        {
            th.State = state;
            th.ID = id;
            th.Name = name;
            th.LowLimit = low;
            th.LowWindow = lowWindow;
            th.HighLimit = high;
            th.HighWindow = highWindow;
            th.RecordingSeconds = recordingSeconds;
        }

        /// <summary>
        /// The test copy is deleted before the move, because Directory.Move fails when the
        /// destination exists.
        /// </summary>
        public void Dispose()
        {
            relay.Kill();
            gateway.Kill();
            if (Directory.Exists(Settings)) Directory.Delete(Settings, true);
            if (Directory.Exists(Settings + ".saved")) Directory.Move(Settings + ".saved", Settings);
        }
    }

    /// <summary>
    /// FrigoAlarm.exe started from the test folder as the README's command for running here starts
    /// it, with a new database; Output holds what the engine stand-in prints.
    /// </summary>
    public sealed class App : IDisposable
    {
        public readonly Lines Output = new Lines();
        readonly Process p;

        public App()
        {
            // Each App starts on a database the program must create again. Deleting a missing file
            // does not throw.
            File.Delete(Path.Combine(Devices.Dir, "frigo.db3"));
            ProcessStartInfo si = new ProcessStartInfo("mono", "FrigoAlarm.exe");
            si.WorkingDirectory = Devices.Dir;
            si.UseShellExecute = false;
            // Standard input carries Call. Standard output and standard error both go to Output,
            // so the engine's "no method" lines are visible to tests.
            si.RedirectStandardInput = si.RedirectStandardOutput = si.RedirectStandardError = true;
            si.EnvironmentVariables["MONO_BROWSER_ENGINE"] = "webkit";
            si.EnvironmentVariables["LD_PRELOAD"] = "/tmp/frigo/ptyioctl.so";
            // The stubs folder comes first, so programs the app starts by name are looked up there
            // first.
            si.EnvironmentVariables["PATH"] = Devices.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            p = Process.Start(si);
            p.OutputDataReceived += (s, e) => Output.Add(e.Data);
            p.ErrorDataReceived += (s, e) => Output.Add(e.Data);
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Gives the first start up to 60 seconds to call Initialize on the page.
            Assert.NotNull(Output.WaitFor("Initialize(", 0, 60));
        }

        /// <summary>A call of the page on window.external.</summary>
        public void Call(params object[] parts)
        {
            // Tab-joined, matching the engine's split of each input line. Flushing makes the line
            // reach the child at once.
            p.StandardInput.WriteLine(string.Join("\t", parts));
            p.StandardInput.Flush();
        }

        /// <summary>A reading from the thermometer reader stand-in, waited on until the page shows it.</summary>
        public void Reading(string id, string temperature)
        {
            // Taken before the script runs, so only output after this reading can match.
            int from = Output.Count;
            Devices.Start("python3", string.Format("{0}/thermometer.py {1} {2}", Devices.Stubs, id, temperature), false).WaitForExit();
            // The temperature is matched as the exact text passed in, so "-20.25" must appear in
            // just that form.
            Assert.NotNull(Output.WaitFor(string.Format("ThermoCount(\"{0}\",{1})", id, temperature), from));
        }

        /// <summary>Text written as it is to the thermometer reader's end of the serial line.</summary>
        public void Write(string text)
        {
            // FileMode.Open needs the path to exist already. No line end is added.
            using (FileStream f = new FileStream("/tmp/frigo/thermometers", FileMode.Open, FileAccess.Write))
            {
                byte[] b = System.Text.Encoding.ASCII.GetBytes(text);
                f.Write(b, 0, b.Length);
            }
        }

        /// <summary>
        /// Opens a fresh connection for each query and gives one string per row, its values joined
        /// by "|". For example, 1, "X" and 5.5 give "1|X|5.5".
        /// </summary>
        public static List<string> Rows(string sql)
        {
            List<string> rows = new List<string>();
            using (SQLiteConnection c = new SQLiteConnection("Data Source=" + Path.Combine(Devices.Dir, "frigo.db3")))
            {
                c.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, c))
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        object[] v = new object[r.FieldCount];
                        r.GetValues(v);
                        rows.Add(string.Join("|", v));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Asks the program to close through the page call and gives it 20 seconds. Returns whether
        /// it exited.
        /// </summary>
        public bool Exit()
        {
            Call("Close");
            return p.WaitForExit(20000);
        }

        public void Dispose()
        {
            // Kills the process only when it is still running and a close fails.
            if (!p.HasExited && !Exit()) p.Kill();
        }
    }
}
