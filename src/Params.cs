/*
 * Holds the program's settings in one object: SMS gateway details, an input and an output serial
 * port, and a ThermometerParams block of thermometer slots. Port settings have no fields of their
 * own; each port property reads and writes its SerialPort, and component-model attributes let a
 * property grid group, label and edit them. Save and Load go through the base class's helpers
 * under fixed keys and store the thermometer block as one XML string. Clone builds a copy with new
 * ports and a deep-copied block.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Drawing.Design;

namespace com.bratanix
{
    [Serializable]
    public class Params : ParamsBase 
    {
        
        /// <summary>
        /// Number of thermometer slots: ThermometerParams allocates exactly this many entries in
        /// its constructor and in Clone, and ThermometerCount starts at this value.
        /// </summary>
        public const int MAXPORTS = 20;

             
        /// <summary>
        /// Every browsable property below uses one of these three categories, so the grid shows
        /// input-port, output-port and SMS settings as separate groups.
        /// </summary>
        private const string CTG_IN_READER = "Είσοδος θερμομέτρων";
        private const string CTG_OUT = "Έξοδος ειδοποιήσεων";
        private const string CTG_SMS = "Ρυθμίσεις SMS";

        /// <summary>
        /// These objects are the only storage for the port properties below; Load can swap them
        /// through the private In and Out setters, so a reference taken before Load may not be the
        /// port in use afterwards.
        /// </summary>
        public SerialPort m_InSp = new SerialPort();
        public SerialPort m_OutSp = new SerialPort();

        /// <summary>
        /// Replaced, not updated in place, each time UpdateThermometerParams deserializes XML, so a
        /// reference obtained from the ThermometerParams property goes stale after a successful
        /// Load or SaveThermometerParams.
        /// </summary>
        private ThermometerParams tprm = new ThermometerParams();

        private const string POST_URL = "https://sms-gateway.example/smssrv.php";

    public Params(bool localmachine, string key) : base(localmachine ,key) 
        {            
            SMSUrl = POST_URL;
        }

        #region SMS

        [Category(CTG_SMS)]
        [DefaultValue(POST_URL)]
        [Description("URL στο οποίο γίνεται υποβολή των ερωτημάτων")]
        [DisplayName("Σελίδα υποβολής")]
        public string SMSUrl {get; set;}

        [Category(CTG_SMS)]
        [Description("Κωδικός χρήστη για πρόσβαση στη σελίδα υποβολής")]
        [DisplayName("Kωδικός χρήστη")]
        public string SMSUser { get; set; }

        [Category(CTG_SMS)]
        [PasswordPropertyText(true)]
        [Description("Κωδικός πρόσβασης στη σελίδα υποβολής")]
        [DisplayName("Κωδικός πρόσβασης")]
        public string SMSPassword { get; set; }

        [Category(CTG_SMS)]
        [DisplayName("API id")]
        public string SMSApiId { get; set; }

        [Category(CTG_SMS)]
        [Description("Τηλέφωνο στο οποίο γίνεται αποστολή της ειδοποίησης")]
        [DisplayName("Τηλέφωνο αποστολής")]
        public string SMSPhone { get; set; }


        /// <summary>
        /// Hidden from the grid; the block is replaced as a whole from XML through
        /// SaveThermometerParams or Load rather than edited property by property.
        /// </summary>
        [Browsable(false)]
        public ThermometerParams ThermometerParams
        { 
            get
            {
                return tprm;
            }
        }

        #endregion
        #region Από εδώ διαβάζουμε τιμές θερμομέτρου

        [Browsable(false)]
        public SerialPort In
        {
            get { return m_InSp; }
            private set { m_InSp = value; }
        }
        
        /// <summary>
        /// The getter reports the port's current name, but the setter does not assign PortName
        /// itself: it hands the value and the In port to CheckAndReturnPort, so whether the new
        /// name takes effect depends on that method.
        /// </summary>
        [Category(CTG_IN_READER)]
        [Description("Η σειριακή θύρα στην οποία είναι συνδεδεμένο το θερμόμετρο")]
        [DefaultValue("COM1")]
        [Editor(typeof(PortNameEditor), typeof(UITypeEditor))]
        [DisplayName("Θύρα εισόδου")]
        public string InReaderPort
        {
            get { return m_InSp.PortName; }
            set { CheckAndReturnPort(value, In); }
        }

        /// <summary>
        /// The DefaultValue attributes here and below only steer the grid's bold display and Reset;
        /// the starting values come from the SerialPort created in the field initializer.
        /// </summary>
        [Category(CTG_IN_READER)]
        [DefaultValue(Handshake.None)]
        [DisplayName("Flow Control")]
        public Handshake InReaderHandshake
        {
            get
            {
                return m_InSp.Handshake;
            }
            set
            {
                m_InSp.Handshake = value;
            }
        }
        [DisplayName("Ισοτιμία")]
        [DefaultValue(Parity.None)]
        [Category(CTG_IN_READER)]
        public Parity InReaderParity
        {
            get{ return m_InSp.Parity; }
            set{ m_InSp.Parity = value; }
        }

        [Category(CTG_IN_READER)]
        [DefaultValue(StopBits.One)]
        [DisplayName("Stop Bits")]
        public StopBits InReaderStopBits
        {
            get{return m_InSp.StopBits;}
            set{m_InSp.StopBits = value;}
        }

        /// <summary>
        /// SerialPort throws ArgumentOutOfRangeException for values outside 5 to 8, so a bad entry
        /// fails at this setter.
        /// </summary>
        [Category(CTG_IN_READER)]
        [DefaultValue(8)]
        [DisplayName("Data Bits")]
        public int InReaderDataBits
        {
            get { return m_InSp.DataBits; }
            set { m_InSp.DataBits = value; }
        }

        [Category(CTG_IN_READER)]
        [DefaultValue(4800)]
        [DisplayName("Baud Rate")]
        public int InReaderBaud
        {
            get { return m_InSp.BaudRate; }
            set { m_InSp.BaudRate = value; }
        }

        #endregion


        [Browsable(false)]
        public SerialPort Out
        {
            get { return m_OutSp; }
            private set { m_OutSp = value; }
        }


        [DefaultValue("COM1")]
        [Description("Η σειριακή θύρα στην οποία είναι συνδεδεμένο το ρελέ")]
        [Editor(typeof(PortNameEditor), typeof(UITypeEditor))]
        [Category(CTG_OUT)]
        [DisplayName("Θύρα εξόδου")]
        public string OutPort
        {
            get { return m_OutSp.PortName; }
            set { CheckAndReturnPort(value, Out); }
        }

        [Category(CTG_OUT)]
        [DefaultValue(Handshake.None)]
        [DisplayName("Flow Control")]
        public Handshake OutHandshake
        {
            get { return m_OutSp.Handshake; }
            set { m_OutSp.Handshake = value; }
        }

        [DisplayName("Ισοτιμία")]
        [Category(CTG_OUT)]
        [DefaultValue(Parity.None)]
        public Parity OutParity
        {
            get { return m_OutSp.Parity; }
            set { m_OutSp.Parity = value; }
        }

        [DisplayName("Stop Bits")]
        [Category(CTG_OUT)]
        [DefaultValue(StopBits.One)]
        public StopBits OutStopBits
        {
            get { return m_OutSp.StopBits; }
            set { m_OutSp.StopBits = value; }
        }

        [Category(CTG_OUT)]
        [DefaultValue(8)]
        [DisplayName("Data Bits")]
        public int OutDataBits
        {
            get { return m_OutSp.DataBits; }
            set { m_OutSp.DataBits = value; }
        }

        [Category(CTG_OUT)]
        [DefaultValue(9600)]
        [DisplayName("Baud Rate")]
        public int OutBaud
        {
            get { return m_OutSp.BaudRate; }
            set { m_OutSp.BaudRate = value; }
        }

        /// <summary>
        /// The copy is built with localmachine false and this object's RegistryString, takes the
        /// SMS strings as they are, gets new SerialPort objects carrying this object's port
        /// settings and a deep copy of the thermometer block. Cloning also closes whichever of this
        /// object's ports were open, while the copy's ports start closed.
        /// </summary>
        public override object Clone()
        {
            Params retval = new Params(false,RegistryString);

            retval.SMSUrl = SMSUrl;
            retval.SMSUser = SMSUser;
            retval.SMSPassword = SMSPassword;
            retval.SMSApiId = SMSApiId;
            retval.SMSPhone = SMSPhone;

            if (In != null)                                
            {
                // This SerialPort constructor takes name, baud rate, parity, data bits and stop
                // bits but not handshake, which is why Handshake is copied on the next line.
                retval.In = new SerialPort(In.PortName,
                                                In.BaudRate,
                                                In.Parity,
                                                In.DataBits,
                                                In.StopBits);
                retval.In.Handshake = In.Handshake;
                if (In.IsOpen)
                {
                    In.Close();
                }
            }

            if (Out != null)
            {
                retval.Out = new SerialPort(Out.PortName,
                                                            Out.BaudRate,
                                                            Out.Parity,
                                                            Out.DataBits,
                                                            Out.StopBits);
                retval.Out.Handshake = Out.Handshake;
                if (Out.IsOpen)
                {
                    Out.Close();
                }                
            }
            retval.tprm = tprm.Clone() as ThermometerParams;
            return retval;
        }




        /// <summary>
        /// Replaces the thermometer block from XML and then saves every setting, not only that
        /// block; if the XML is rejected, the old block stays and is what gets saved.
        /// </summary>
        public void SaveThermometerParams(string s)
        {
            UpdateThermometerParams(s);
            Save();
        }

        /// <summary>
        /// The string is turned into UTF-16 bytes and read by XmlSerializer into a new
        /// ThermometerParams that replaces tprm. Any failure, for example an empty string, only
        /// shows the exception message in a box and leaves tprm as it was.
        /// </summary>
        void UpdateThermometerParams(string s)
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(tprm.GetType());

                using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(s)))
                {
                    tprm = (ThermometerParams)xs.Deserialize(ms);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);                
            }
        }

        /// <summary>
        /// Load reads these same keys, so renaming one here needs the same change there; the
        /// thermometer block goes in as the text from AsXml.
        /// </summary>
        public override void Save()
        {
            SaveValue("SMSUrl", SMSUrl);
            SaveValue("SMSPassword", SMSPassword);
            SaveValue("SMSUser", SMSUser);
            SaveValue("SMSApiId", SMSApiId);
            SaveValue("SMSPhone", SMSPhone);

            SavePort("InPort", In);
            SavePort("OutPort", Out);

            SaveValue("Thermometers", tprm.AsXml());
        }

        /// <summary>
        /// Ports are read first, then the SMS strings, each call given the value currently held as
        /// its second argument; the thermometer block is read last with an empty string as its
        /// second argument and then deserialized.
        /// </summary>
        public override void Load()
        {
            In = LoadPort("InPort", In);
            Out = LoadPort("OutPort", Out);

            SMSUrl = LoadString("SMSUrl", SMSUrl);
            SMSUser = LoadString("SMSUser", SMSUser);
            SMSPassword = LoadString("SMSPassword", SMSPassword);
            SMSApiId = LoadString("SMSApiId", SMSApiId);
            SMSPhone = LoadString("SMSPhone", SMSPhone);

            string s = LoadString("Thermometers", string.Empty);            
            UpdateThermometerParams(s);
        }
    }


    /// <summary>
    /// XmlSerializer writes every public field except the two marked XmlIgnore, so LastRecording
    /// and AlarmTimer never reach the saved XML and start at their defaults after loading.
    /// </summary>
    public class Thermometer : ICloneable
    {            
        public int State = 0;
        public string ID = string.Empty; // πχ 123456789abc;
        public string Name = string.Empty;

        [XmlIgnore]
        public DateTime LastRecording = DateTime.MinValue; // only time 

        public decimal LowLimit;
        public decimal LowWindow;
        public decimal HighLimit;
        public decimal HighWindow;
        public Byte RelayID;


        public int WindowMinutes;
        public int RecordingSeconds;

        public bool SoundAlarm;
        public bool SMSAlarm = false;
        public bool PortAlarm = false;

        
        [XmlIgnore]
        public Timer AlarmTimer;
                

        /// <summary>
        /// Copies field by field, so a field added to the class must be added here too or clones
        /// get its default value.
        /// </summary>
        public object Clone()
        {                        
            Thermometer th = new Thermometer();

            th.State = State;
            th.ID = ID;
            th.Name = Name;
            
            th.LowLimit = LowLimit;
            th.LowWindow = LowWindow;
            th.HighLimit = HighLimit;
            th.HighWindow = HighWindow;

            th.WindowMinutes = WindowMinutes;
            th.RecordingSeconds = RecordingSeconds;

            th.SoundAlarm = SoundAlarm;
            th.SMSAlarm = SMSAlarm;
            th.PortAlarm = PortAlarm;
            th.RelayID = RelayID;

            th.LastRecording = LastRecording;


            // Only the reference is copied, so starting, stopping or disposing the timer through
            // either thermometer affects both.
            th.AlarmTimer = this.AlarmTimer;

            return th;
        }                    
    }

    public class ThermometerParams : ICloneable
    {
        public int ThermometerCount = Params.MAXPORTS;
        public bool TextOnButtons = true;
        public bool PopupStage = false;
        public string Login;
        public string Password;
        public Thermometer[] ThermometerArray;
        
        /// <summary>
        /// Fills every slot so the array has no null entries right after construction.
        /// XmlSerializer also runs this constructor, but it builds the array from the XML items, so
        /// a deserialized array can hold a different number of entries.
        /// </summary>
        public ThermometerParams()
        {
            ThermometerArray = new Thermometer[Params.MAXPORTS];
            for (int i = 0; i < Params.MAXPORTS; i++)
            {
                ThermometerArray[i] = new Thermometer();
            }
        }

        /// <summary>
        /// The stream must be rewound to position 0 after serializing, or ReadToEnd would start at
        /// the end and return an empty string.
        /// </summary>
        public string AsXml()
        {            
            XmlSerializer xs = new XmlSerializer(this.GetType());
            using (MemoryStream ms = new MemoryStream())
            {                
                xs.Serialize(ms, this);
                ms.Position = 0;

                using (StreamReader sr = new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }                
            }
        }

        /// <summary>
        /// Always produces exactly MAXPORTS slots whatever the source array's length: a source
        /// array of 3 entries gives clones in slots 0 to 2 and fresh default thermometers in slots
        /// 3 to 19, a null entry also becomes a fresh default, and entries past index 19 are
        /// dropped.
        /// </summary>
        public object Clone()
        {
            ThermometerParams tp = new ThermometerParams();
            tp.ThermometerCount = ThermometerCount;
            tp.TextOnButtons = TextOnButtons;
            tp.PopupStage = PopupStage;
            tp.Login = Login;
            tp.Password = Password;

            tp.ThermometerArray = new Thermometer[Params.MAXPORTS];
            for (int i = 0; i < Params.MAXPORTS; i++)
            {
                tp.ThermometerArray[i] = ((i >= this.ThermometerArray.Length) ||
                                            (ThermometerArray[i] == null)) ?
                                          new Thermometer() : ThermometerArray[i].Clone() as Thermometer;
            }
            return tp;
        }


    }



}
