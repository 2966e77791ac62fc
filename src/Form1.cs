/*
 * Hosts a full-screen HTML page and exposes the form to that page's script, so the page can call
 * Report, SaveThermometerParams, CallOSK and HideBrowser. SerialTimer_Tick parses serial text into
 * Sampling objects and queues them in slist. timer1_Tick drains the queue onto the thread pool,
 * and ProcessSampling marshals each sample back to the UI thread. There it is shown on the page
 * and passed to LogSampling, which records it in SQLite at a set interval and decides alarms.
 * DoAlarm raises an alarm through the page, sound, relay and SMS, and CheckForAlarm clears sound
 * and relay once no thermometer is left in alarm.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Media;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace com.bratanix
{
  [ComVisible(true)]
  public partial class Form1 : Form
  {
    #region Member Variables
    public bool Frigo = true;
    /// <summary>
    /// Thermometer State values; State 0 means the thermometer is skipped by logging and by port
    /// opening.
    /// </summary>
    public const int NORMALSTATE = 1;
    public const int ALARMSTATE = 4;
    /// <summary>
    /// Pixel margin between WebBrowser1 and the report browser laid over it.
    /// </summary>
    const int PADDING = 20;
    const string STR_FrigoAlarm = "FrigoAlarm";
    private Params prm;
    private EventHandler appidle;
    private SoundPlayer sp;
    private bool PageLoaded = false;
    /// <summary>
    /// Queue of complete samples, filled by SerialTimer_Tick and emptied by timer1_Tick, accessed
    /// under lock.
    /// </summary>
    List<Sampling> slist = new List<Sampling>();
    /// <summary>
    /// Sample under construction; its lines can arrive across several ticks.
    /// </summary>
    Sampling cur = null;
    /// <summary>
    /// Trailing text after the last CR, prepended to the next read.
    /// </summary>
    string rest = string.Empty;
    /// <summary>
    /// Re-entrance guards for the two timer handlers; in_serialtimer is the matching guard further
    /// down.
    /// </summary>
    bool in_timer = false;
    /// <summary>
    /// Delegates created on first use and then reused for every sample.
    /// </summary>
    WaitCallback wc = null;
    SendSamplingDelegate ssd = null;
    SendSamplingDelegate lsd = null;
    bool in_serialtimer = false;
    private Process osk;
    #endregion

    #region Constructor
    /// <summary>
    /// iFunc must know the main form before any other iFunc call, and the database must be
    /// initialised before MainCommands receives iFunc.DB.
    /// </summary>
    public Form1()
    {
      // The InitializeComponent() call is required for Windows Forms designer support.
      InitializeComponent();
			
      // Must be called BEFORE any protected call
      iFunc.SetMainForm(this);
			
      #region Data
			
      string path = iFunc.DBPath;
			
      // The database file is created inside this directory, so it must exist first.
      if(!Directory.Exists(path))
      {
        Directory.CreateDirectory(path);
      }
			
      iFunc.InitDB(path + iFunc.STR_Frigodb3);
			
      #endregion
			
      iFunc.SetMainCommands(new MainCommands(this, iFunc.DB));
    }
    #endregion

    #region Form Event Handlers
    void Form1_Load(object sender, EventArgs e)
    {
      // With no border (set in the designer), this makes the form cover the primary screen.
      Size = new Size(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);

      WebBrowser1.Url = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
      "frigo\\testin.htm"));
			
      ReportBrowser.ObjectForScripting = this;
      WebBrowser1.ObjectForScripting = this;
      // The report is inset by PADDING on every side: if WebBrowser1 is 1024×768, ReportBrowser is
      // 984×728 at (20,20).
      ReportBrowser.Left = WebBrowser1.Left + PADDING;
      ReportBrowser.Top = WebBrowser1.Top + PADDING;
      ReportBrowser.Width = WebBrowser1.Width - 2 * PADDING;
      ReportBrowser.Height = WebBrowser1.Height - 2 * PADDING;

      prm = new Params(false, Form1.STR_FrigoAlarm);
      prm.Load();
      // Silences any siren and relay left on when no stored thermometer is in alarm, then opens
      // the serial ports.
      CheckForAlarm();
      OpenPorts();

      // Page script cannot be called until the document has loaded, so initialisation waits for an
      // idle moment after DocumentCompleted.
      appidle = new EventHandler(Application_Idle);
      Application.Idle += appidle;
    }

    private void Application_Idle(Object sender, System.EventArgs e)
		{
      if(PageLoaded)
      {
        // Unsubscribing first makes Initialize run once; timer1 starts only afterwards, so
        // ThermoCount is never sent before the page is ready.
        Application.Idle -= appidle;
        WebBrowser1.Document.InvokeScript("Initialize",
          new object[] { prm.ThermometerParams.AsXml() });
        this.timer1.Enabled = true;
      }
    }

    private void OpenPorts()
    {
      // Closing first lets this be called again after a settings change without opening an already
      // open port.
      CloseEverything();
      try
      {
        // Mono's ReadExisting waits ReadTimeout for data; 0 keeps SerialTimer from blocking the UI.
        prm.In.ReadTimeout = 0;
        prm.In.Open();
        SerialTimer.Enabled = true;
      }
      catch(Exception ex)
      {
        // If the input port fails, SerialTimer stays disabled and no samples arrive.
        MessageBox.Show(ex.Message);
      }
      bool open = false;
      // The output port is needed only if some enabled thermometer drives the relay.
      foreach (Thermometer th in prm.ThermometerParams.ThermometerArray)
      {
        if(th.State > 0 && th.PortAlarm)
        {
          open = true;
          break;
        }
      }
      if(open)
      {
        try
        {
          prm.Out.Open();
        }
        catch(Exception ex)
        {
          MessageBox.Show(ex.Message);
        }
      }
    }

    private void CloseEverything()
    {
      try
      {
        SerialTimer.Enabled = false;
        prm.In.Close();
      }
      catch
      {}
      try
      {
        prm.Out.Close();
      }
      catch
      {}
    }

    /// <summary>
    /// Shows the object's text and always returns true.
    /// </summary>
    public bool CheckParams(object o)
    {
      MessageBox.Show(o.ToString());
      return true;
    }

    void timer1_Tick(object sender, EventArgs e)
    {
      if(in_timer) return;
      in_timer = true;
      Sampling s = null;
      if(wc == null)
        wc = new WaitCallback(ProcessSampling);
      // Each sample becomes its own work item; the lock covers only the removal.
      while(slist.Count > 0)
      {
        lock(slist)
        {
          s = slist[0];
          slist.RemoveAt(0);
        }
        ThreadPool.QueueUserWorkItem(wc, s);
      }
      in_timer = false;
    }

    /// <summary>
    /// Runs on a pool thread. Invoke blocks until the UI thread has run each delegate, so a sample
    /// is shown before it is logged.
    /// </summary>
    private void ProcessSampling(object s0)
    {
      Sampling s = s0 as Sampling;
      object[] oo = null;
      if(s == null) return;
      if(ssd == null) ssd = new SendSamplingDelegate(SendSampling);
      if(lsd == null) lsd = new SendSamplingDelegate(LogSampling);
      oo = new object[] { s };
      this.Invoke(ssd, oo);
      this.Invoke(lsd, oo);
    }

    void SendSampling(Sampling s)
    {
      WebBrowser1.Document.InvokeScript("ThermoCount", new object[] { s.ID, s.Temperature });
    }

    /// <summary>
    /// Finds the thermometer by ID; its array position plus one is stored as NUM.
    /// </summary>
    void LogSampling(Sampling s)
    {
      SQLiteCommand cmd = iFunc.Sql.InsertLogRecord;
      SQLiteParameterCollection pc = cmd.Parameters;

      Thermometer th = null;
      int rec = -1;
      for (int i=0; i<prm.ThermometerParams.ThermometerCount; i++)
      {
        if(s.ID == prm.ThermometerParams.ThermometerArray[i].ID)
        {
          rec = i; th = prm.ThermometerParams.ThermometerArray[i]; break;
        }
      }
      // Samples from unknown IDs or disabled thermometers are neither logged nor checked for
      // alarms.
      if(rec < 0 || th.State == 0) return;
      DateTime now = DateTime.Now.ToLocalTime();
      // Throttles inserts: with RecordingSeconds 60 and a last recording at 10:00:00, the next
      // insert happens on the first sample at or after 10:01:00. LastRecording moves only when a
      // row was written, so a failed insert is retried on the next sample.
      if(now >= th.LastRecording + new TimeSpan(0,0,th.RecordingSeconds))
      {
        pc["TM"].Value = now;
        pc["NUM"].Value = rec+1;
        pc["TID"].Value = th.ID;
        pc["DESCR"].Value = th.Name;
        pc["TEMPERATURE"].Value = s.Temperature;
        pc["STATE"].Value = th.State;
        pc["LOWLIMIT"].Value = th.LowLimit;
        pc["LOWWINDOW"].Value = th.LowWindow;
        pc["HIGHLIMIT"].Value = th.HighLimit;
        pc["HIGHWINDOW"].Value = th.HighWindow;
        pc["WINDOWMINUTES"].Value = th.WindowMinutes;
        pc["RECORDINGSECONDS"].Value = th.RecordingSeconds;
        pc["SOUNDALARM"].Value = th.SoundAlarm;
        pc["SMSALARM"].Value = th.SMSAlarm;
        pc["PORTALARM"].Value = th.PortAlarm;
        try
        {
          if(cmd.ExecuteNonQuery() > 0)
            th.LastRecording = now;
        }
        catch(Exception ex)
        {
          MessageBox.Show(ex.Message);
        }
      }
      // Example with LowWindow 0 and LowLimit 2: a reading of 1 starts the window timer, -1 raises
      // the alarm at once, and 3 cancels any pending timer. A reading exactly equal to a limit or
      // a window counts as in range.
      if(th.State == NORMALSTATE)
        {
        if( (s.Temperature < th.LowLimit && s.Temperature > th.LowWindow) ||
          (s.Temperature > th.HighLimit && s.Temperature < th.HighWindow) )
        {
          if(th.AlarmTimer == null)
          {
            th.AlarmTimer = new System.Windows.Forms.Timer();
            th.AlarmTimer.Tick += new EventHandler(AlarmTimer_Tick);
            // WindowMinutes 5 gives 300001 ms; the extra millisecond keeps the interval positive
            // when WindowMinutes is 0.
            th.AlarmTimer.Interval = th.WindowMinutes * 60 * 1000 + 1;
            th.AlarmTimer.Enabled = true;
          }
        }
        else
        {
          if(th.AlarmTimer != null) th.AlarmTimer.Dispose();
          if(s.Temperature < th.LowWindow || s.Temperature > th.HighWindow)
            {
              th.AlarmTimer = null;
              DoAlarm(th);
            }
          else
            {
              th.AlarmTimer = null;
            }
        }
      }
      else
      {
          // For any state other than normal, the timer reference is simply dropped.
          th.AlarmTimer = null;
      }
    }

    /// <summary>
    /// Only clears alarms and never raises one; one thermometer still in ALARMSTATE leaves siren
    /// and relay untouched.
    /// </summary>
    public void CheckForAlarm()
    {
      bool al = false;
      foreach (Thermometer th in prm.ThermometerParams.ThermometerArray)
      {
        if(th.State == Form1.ALARMSTATE)
        {
          al = true;
          break;
        }
      }
      if(!al) // no Alarm, silence siren and deactivate relay
      {
        try
        {
          if(sp != null)
            {
            sp.Stop();
            sp.Dispose();
          }
        }
        catch
        {}
        finally
        {
          sp = null;
          System.GC.Collect();
        }
        SetRelay(false);
      }
    }

    public void SetRelay(bool on)
    {
      if(prm.Out.IsOpen)
      {
        // The last byte is 1 to switch the relay on and 0 to switch it off; nothing is sent if the
        // port is closed.
        byte[] bytes = new byte[3] { 0xFF, 0x01, (byte)(on ? 1 : 0) };
        prm.Out.Write(bytes, 0, bytes.Length);
      }
    }

    private void DoAlarm(Thermometer th)
    {
      int num = -1;
      // Setting ALARMSTATE first takes the thermometer out of the normal-state checks in
      // LogSampling, so later samples do not raise it again.
      th.State = Form1.ALARMSTATE;
      WebBrowser1.Document.InvokeScript("ThermoAlarm", new object[] { th.ID });
      for (int i=0; i<prm.ThermometerParams.ThermometerCount; i++)
      {
        if(th.ID == prm.ThermometerParams.ThermometerArray[i].ID)
        {
          num = i + 1; break;
        }
      }
      if(th.SoundAlarm)
      {
        try
        {
          // Any earlier siren is stopped so only one looping sound plays; if alarm.wav cannot be
          // played, sp is left null.
          if(sp != null) sp.Stop();
          sp = new SoundPlayer("alarm.wav");
          sp.PlayLooping();
        }
        catch
        {
          sp = null;
        }
      }
      if(th.PortAlarm)
      {
        SetRelay(true);
      }
      if(th.SMSAlarm)
      {
        // Posts the SMS request with the stored credentials; the reply arrives through the Process
        // event and goes to the log table.
        iRemotePost irp = new iRemotePost(this, prm.SMSUrl);
        irp.VarNames = new string[] { "RESELID", "REPASS", "FUNCTION", "SMSFROM",
          "SENDTO", "SMSTEXT" };
        irp.VarValues = new string[] { prm.SMSUser, prm.SMSPassword, "1", "COLDWATCH",
          prm.SMSPhone, string.Format("Υπέρβαση ορίου Θερμόμετρο: {0} {1}",
          num, th.Name) };
        irp.Process += new ProcessHandler(irp_Process);
        irp.Send();
      }
    }

    void irp_Process(object sender, string response)
    {
      Log(string.Format("SMS Sending response: {0}", response));
    }

    /// <summary>
    /// Writes a timestamped text line through the InsertLog2Record command and shows any database
    /// error.
    /// </summary>
    private void Log(string s)
    {
      try
      {
        SQLiteCommand cmd = iFunc.Sql.InsertLog2Record;
        SQLiteParameterCollection pc = cmd.Parameters;
        pc["TM"].Value = DateTime.Now.ToLocalTime();
        pc["DESCR"].Value = s;
        cmd.ExecuteNonQuery();
      }
      catch(Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Finds the thermometer owning the timer by reference and disables the timer, so each window
    /// timer fires at most once.
    /// </summary>
    void AlarmTimer_Tick(object sender, EventArgs e)
    {
      Thermometer th = null;
      for (int i=0; i<prm.ThermometerParams.ThermometerCount; i++)
      {
        if(sender == prm.ThermometerParams.ThermometerArray[i].AlarmTimer)
        {
          th = prm.ThermometerParams.ThermometerArray[i];
          th.AlarmTimer.Enabled = false;
          break;
        }
      }
      if(th != null) DoAlarm(th);
    }

    void Form1_FormClosing(object sender, FormClosingEventArgs e)
    {
      CloseEverything();
      KillOSK();
    }

    /// <summary>
    /// Called from page script; after saving, alarm state and ports are reapplied to the new
    /// settings.
    /// </summary>
    public void SaveThermometerParams(string s)
    {
      prm.SaveThermometerParams(s);
      CheckForAlarm();
      OpenPorts();
    }

    void Parameters_Click(object sender, EventArgs e)
    {
      CommParameters();
    }

    public void CommParameters()
    {
      ParamsBase p = prm;
      // The dialog may replace p; prm takes the new value only on OK.
      DialogResult res = ParamForm.Show(ref p);
      if(res == DialogResult.OK)
      {
        prm = (Params)p;
      }
      // Clone closed the ports of the old settings, so they are reopened after Cancel too.
      OpenPorts();
    }

    void Exit_Click(object sender, EventArgs e)
    {
      this.Close();
    }
    #endregion

    private void WebBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
    {
      this.PageLoaded = true;
    }

    private void SerialTimer_Tick(object sender, EventArgs e)
    {
      if(in_serialtimer) return;
      in_serialtimer = true;
      try
      {
        // Example: with "@\rI…\rV…\r$\rI" buffered, four lines are handled and "I" stays in rest.
        string s = rest + prm.In.ReadExisting();
        // The stream is split on CR. '@' starts a sample, 'I' and 'V' lines fill it, and '$'
        // queues it if it is valid. Other lines are ignored. The text after the last CR is a line
        // still arriving, kept for the next tick.
        string[] ss = s.Split(new char[] { '\r' });
        rest = ss[ss.Length - 1];
        for (int i=0; i<ss.Length - 1; i++)
        {
          s = ss[i];
          if(s.Length == 0) continue;
          switch(s[0])
          {
            case '@':
              cur = new Sampling();
              break;
            case 'I':
              if(cur != null) cur.SetI(s);
              break;
            case 'V':
              if(cur != null) cur.SetV(s);
              break;
            case '$':
              // Samples that are not valid at '$' are dropped.
              if(cur != null && cur.IsValid)
              {
                lock(slist)
                {
                  slist.Add(cur);
                }
              }
              break;
          }
        }
      }
      catch
      {}
      in_serialtimer = false;
    }

    delegate void SendSamplingDelegate(Sampling s);

    /// <summary>
    /// Called from page script. Dates are 14-digit text, year to seconds; a date that fails to
    /// parse becomes DateTime.MinValue.
    /// </summary>
    public void Report(int from, int to, string fromdate, string todate, int output)
    {
      DateTime fd, td;
      string fmt = @"yyyyMMddHHmmss";
      DateTime.TryParseExact(fromdate, fmt, CultureInfo.CurrentCulture, DateTimeStyles.None, out fd);
      DateTime.TryParseExact(todate, fmt, CultureInfo.CurrentCulture, DateTimeStyles.None, out td);
      try
      {
        SQLiteParameterCollection pc = iFunc.Sql.ReportCmd.Parameters;
        pc["NUM1"].Value = from;
        pc["NUM2"].Value = to;
        pc["TM1"].Value = fd;
        pc["TM2"].Value = td;
        DataTable dt = new DataTable();
        SQLiteDataAdapter da = new SQLiteDataAdapter(iFunc.Sql.ReportCmd);
        da.Fill(dt);
        // One fixed file in the temp folder, overwritten by each report.
        string path = string.Format(@"{0}report.htm", Path.GetTempPath());
        using(StreamWriter sw = new StreamWriter(path, false, Encoding.UTF8))
        {
          sw.WriteLine("<HTML><BODY>");
          sw.WriteLine("<TABLE><TR><TD>");
          sw.WriteLine("<H3>Θερμόμετρα: {0} - {1}</H3>", from, to);
          sw.WriteLine("<H3>{0} - {1}</H3>", fd, td);
          // Output 0 means on-screen viewing, so a close button calls HideBrowser through
          // window.external.
          if(output == 0)
            sw.WriteLine(@"</TD><TD><button style=""font-size:xx-large; font-weight:bolder; width:80px; height:80px;"" onclick=""external.HideBrowser();"">X</button>");
          sw.WriteLine("</TD></TR></TABLE>");
          sw.WriteLine(@"<TABLE BORDER=""1"" STYLE=""text-align: center""><TR><TH>Χρόνος</TH><TH>Θερμόμετρο</TH><TH>Θερμοκρασία</TH></TR>");
          foreach (DataRow dr in dt.Rows)
          {
            sw.WriteLine(@"<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD></TR>", dr["TM"], dr["NUM"], dr["TEMPERATURE"]);
          }
          sw.WriteLine("</BODY></HTML>");
          sw.Close();
          ReportBrowser.Navigate(path);
          ReportBrowser.Tag = output;
        }
      }
      catch(Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void ReportBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
    {
      // A positive Tag prints the report without showing it; 0 or a negative value shows it over
      // the page.
      if((int)ReportBrowser.Tag > 0)
      {
        ReportBrowser.Print();
        return;
      }
      ReportBrowser.Visible = true;
    }

    public void HideBrowser()
    {
      ReportBrowser.Visible = false;
    }

    public void CallOSK()
    {
      try
      {
        // Close frees the earlier Process object; it does not end that keyboard.
        if(osk != null) osk.Close();
        osk = new Process();
        osk.StartInfo.FileName = "osk.exe";
        osk.Start();
      }
      catch
      {
        osk = null;
      }
    }

    /// <summary>
    /// Tries to close the keyboard window, then kills and releases the process, ignoring errors
    /// such as an already exited process.
    /// </summary>
    private void KillOSK()
    {
      if(osk != null)
      {
        try
        {
          osk.CloseMainWindow();
          osk.Kill();
          osk.Close();
        }
        catch
        {}
        osk = null;
      }
    }
  }
}
