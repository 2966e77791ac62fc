/*
 * Unit tests of the rules the jobs depend on. They run in-process against the library types: a
 * registry round trip under a separate key, table creation from XML on a temporary database, an
 * SMS post against a local HttpListener, the reader's two-part samples, the tax-data XML with its
 * limit of 100 records, and the copy of the thermometer settings. Each test cleans up the keys,
 * files or servers it makes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace com.bratanix.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: settings in the registry, the tables, the SMS post, the
    /// reader's samples and the copy of the thermometer settings.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Params_SavedAndLoadedBackThroughTheRegistry()
        {
            // A separate key, so the user's own settings stay untouched.
            const string key = "FrigoAlarmTest";
            try
            {
                Params p = new Params(false, key);
                p.InReaderPort = "/tmp/frigo/in";
                p.InReaderBaud = 4800;
                p.InReaderParity = Parity.Even;
                p.InReaderDataBits = 7;
                p.InReaderStopBits = StopBits.Two;
                p.InReaderHandshake = Handshake.XOnXOff;
                p.OutPort = "/tmp/frigo/out";
                p.SMSPhone = "6900000000";
                p.ThermometerParams.ThermometerArray[4].Name = "Ψυγείο 5";
                p.ThermometerParams.ThermometerArray[4].HighWindow = 12.5m;
                p.Save();

                Params q = new Params(false, key);
                q.Load();
                // Boxed values are compared element by element, so both the types and the values
                // must match.
                Assert.Equal(new object[] { "/tmp/frigo/in", 4800, Parity.Even, 7, StopBits.Two, Handshake.XOnXOff, "/tmp/frigo/out" },
                    new object[] { q.InReaderPort, q.InReaderBaud, q.InReaderParity, q.InReaderDataBits, q.InReaderStopBits, q.InReaderHandshake, q.OutPort });
                Assert.Equal("6900000000", q.SMSPhone);
                Assert.Equal("Ψυγείο 5", q.ThermometerParams.ThermometerArray[4].Name);
                Assert.Equal(12.5m, q.ThermometerParams.ThermometerArray[4].HighWindow);
            }
            finally
            {
                // throwOnMissingSubKey false keeps the cleanup from throwing when nothing was
                // saved.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + key, false);
            }
        }

        static List<string> Columns(SQLiteConnection c, string table)
        {
            List<string> l = new List<string>();
            using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA table_info(" + table + ")", c))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read()) l.Add(r.GetString(1));
            }
            return l;
        }

        [Fact]
        public void CheckTablesByXML_CreatesTheTablesThenAddsANamedColumn()
        {
            // GetTempFileName creates an empty file, which SQLite opens as an empty database.
            string db = Path.GetTempFileName();
            string xml = Path.GetTempFileName();
            try
            {
                using (SQLiteConnection c = new SQLiteConnection("Data Source=" + db))
                {
                    c.Open();
                    Assert.True(iFunc.CheckTablesByXML(c, Path.Combine(Devices.Dir, "chktable.xml"), new SQLiteCommand()));
                    Assert.Contains("PORTALARM", Columns(c, "LOGBOOK"));
                    Assert.Equal(new[] { "TM", "DESCR" }, Columns(c, "LOGBOOK2"));

                    // The second XML only adds SENT, and it is expected last, after the existing
                    // columns.
                    File.WriteAllText(xml, "<tables><table name=\"LOGBOOK2\"><excommand>SELECT 1</excommand>" +
                        "<notexccommand column=\"SENT\">ALTER TABLE LOGBOOK2 ADD COLUMN SENT INTEGER</notexccommand></table></tables>");
                    Assert.True(iFunc.CheckTablesByXML(c, xml, new SQLiteCommand()));
                    Assert.Equal(new[] { "TM", "DESCR", "SENT" }, Columns(c, "LOGBOOK2"));
                }
            }
            finally
            {
                // Drops pooled connections, so none keeps the database open while it is deleted.
                SQLiteConnection.ClearAllPools();
                File.Delete(db);
                File.Delete(xml);
            }
        }

        /// <summary>
        /// Posts one message and waits up to 10 seconds, pumping this thread's messages, because
        /// the reply arrives through the owner's message loop on this same thread. Returns null
        /// after the time-out.
        /// </summary>
        static string Post(Form owner, string url, out bool onUiThread)
        {
            string response = null;
            bool ui = false;
            iRemotePost irp = new iRemotePost(owner, url);
            irp.VarNames = new string[] { "SENDTO", "SMSTEXT" };
            irp.VarValues = new string[] { "6900000000", "Υπέρβαση ορίου & 5" };
            // InvokeRequired is false only on the thread that created the handle.
            irp.Process += (sender, r) => { ui = !owner.InvokeRequired; response = r; };
            irp.Send();
            for (int i = 0; i < 200 && response == null; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            onUiThread = ui;
            return response;
        }

        [Fact]
        public void iRemotePost_PostsTheFieldsAndHandsBackTheAnswerOrTheError()
        {
            // HttpListener prefixes must end in a slash.
            string url = string.Format("http://127.0.0.1:{0}/sms/", Devices.FreePort());
            using (Form owner = new Form())
            using (HttpListener server = new HttpListener())
            {
                // Reading Handle creates the window, which BeginInvoke and InvokeRequired need.
                IntPtr handle = owner.Handle;
                server.Prefixes.Add(url);
                server.Start();
                string body = null;
                // Answers one request only.
                server.BeginGetContext(ar =>
                {
                    HttpListenerContext ctx = server.EndGetContext(ar);
                    body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes("OK 7 Εστάλη");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }, null);
                bool ui;
                Assert.Equal("OK 7 Εστάλη", Post(owner, url, out ui));
                Assert.True(ui);
                // The value is escaped, so its '&' becomes %26 and stays inside SMSTEXT.
                Assert.Equal("SENDTO=6900000000&SMSTEXT=" + Uri.EscapeDataString("Υπέρβαση ορίου & 5"), body);
                server.Stop();

                // With the server stopped the post fails, and the exception's message must come
                // back instead.
                string error = Post(owner, url, out ui);
                Assert.False(string.IsNullOrEmpty(error));
                Assert.DoesNotContain("OK", error);
            }
        }

        [Fact]
        public void Sampling_NeedsBothPartsOfTheRightLengthInEitherOrder()
        {
            const string I = "I000000ABCDEF12345600", V = "V00FF3800";
            Sampling s = new Sampling();
            // One part alone is not a valid sample.
            s.SetV(V);
            Assert.False(s.IsValid);
            s.SetI(I);
            Assert.True(s.IsValid);
            Assert.Equal("ABCDEF123456", s.ID);
            Assert.Equal(-2m, s.Temperature);

            s = new Sampling();
            s.SetI(I);
            // A V part one character short stays invalid until a full one replaces it.
            s.SetV("V0009290");
            Assert.False(s.IsValid);
            s.SetV("V00092900");
            Assert.True(s.IsValid);
            Assert.Equal(23.45m, s.Temperature);

            s = new Sampling();
            s.SetI(I + "0");
            s.SetV(V);
            Assert.False(s.IsValid);
        }

        [Fact]
        public void msFillData_WritesTheTaxNumberAndAtMost100RecordsTellingOfTheRest()
        {
            DataTable t = new DataTable();
            foreach (string c in "REFID INVPKIND VAT SURNAME NAME DEH VATPERC EFK QUA SEQ NR INVDATE TRANSPORTCODE TRANSPORTID".Split(' '))
                t.Columns.Add(c);
            // 102 rows, two more than the expected 100.
            for (int i = 1; i <= 102; i++)
                t.Rows.Add(i, 1, "099999999", "Παπάς", "Νίκος", 7, 24, 0, 10, "Α", i, "2026-12-01", 1, "ΚΑΥ 1234");
            DataSet ds = new DataSet();
            ds.Tables.Add(t);
            int messages = 0;
            // The timer ticks on this thread, so it can run while msFillData waits in a modal
            // window. It closes each open form and counts it, and exactly one is expected.
            using (System.Windows.Forms.Timer close = new System.Windows.Forms.Timer())
            {
                close.Interval = 500;
                close.Tick += (sender, e) =>
                {
                    // Copied first, because closing a form changes OpenForms during the loop.
                    foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>())) { messages++; f.Close(); }
                };
                close.Start();
                MemoryStream ms = iFunc.msFillData(ds, "frigo", "123456789", 0);
                // Rewound so the XML is read from the start.
                ms.Position = 0;
                XmlDocument doc = new XmlDocument();
                doc.Load(ms);
                Assert.Equal("123456789", doc.DocumentElement.GetAttribute("AFM"));
                Assert.Equal(100, doc.GetElementsByTagName("parast_d").Count);
                Assert.Equal(1, messages);
            }
        }

        [Fact]
        public void ThermometerParams_CloneOfAShortOrHoleyArrayHasMaxportsEntries()
        {
            ThermometerParams t = new ThermometerParams();
            // Three entries with a hole, fewer than MAXPORTS.
            t.ThermometerArray = new Thermometer[] { new Thermometer(), null, new Thermometer() };
            t.ThermometerArray[2].Name = "Τρίτο";
            ThermometerParams c = (ThermometerParams)t.Clone();
            Assert.Equal(Params.MAXPORTS, c.ThermometerArray.Length);
            Assert.DoesNotContain(null, c.ThermometerArray);
            Assert.Equal("Τρίτο", c.ThermometerArray[2].Name);
            // The copy must hold new objects, not share them with the original.
            Assert.NotSame(t.ThermometerArray[2], c.ThermometerArray[2]);
        }
    }
}
