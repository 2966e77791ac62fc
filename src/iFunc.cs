/*
 * Static helpers shared by the program's forms. It keeps the main form, the MainCommands object
 * and the single SQLite connection in static fields, each null until its setter or InitDB fills
 * it. InitDB opens or creates the database file, brings the schema up to date from chktable.xml
 * through CheckTablesByXML and CheckTable, and publishes the connection only if every table
 * passes. The rest are small data and UI utilities; failures are mostly shown in a message box and
 * reported as null or false rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Data;
using System.Xml;
using System.Text;

namespace com.bratanix
{
    static class iFunc
    {   
        const int ALPHA = 200;
        const string STR_TableCreationFailed = "Table creation failed";

        public static string STR_Frigodb3 = "frigo.db3";
        /// <summary>
        /// Read from AppPath by InitDB; without this file InitDB always fails and returns null.
        /// </summary>
        const string STR_Chktablexml = "chktable.xml";

        static string m_DBPath;
        static string m_AppPath;

       

        /// <summary>
        /// Set only by a successful InitDB and cleared by CloseDB; DB, and with it GetFieldsList,
        /// sees null until then.
        /// </summary>
        static SQLiteConnection db = null;

        /// <summary>
        /// Returns the main programm form.
        /// </summary>
        static internal Form Main
        {
            get { return m_Main; }
        }

        /// <summary>
        /// Sets the main programm form
        /// </summary>
        /// <param name="f"></param>
        static internal void SetMainForm(Form f)
        {
            m_Main = f;
        }

        /// <summary>
        /// Returns the application's SQLiteConnection.
        /// </summary>
        static internal SQLiteConnection DB
        {
            get { return db; }
        }

        /// <summary>
        /// Tries to connect and returns the SQLiteConnection connection to
        /// the database.
        /// </summary>
        /// <param name="f">path</param>
        /// <returns></returns>
        static internal SQLiteConnection InitDB(String f)
        {
            SQLiteConnection con = null;
            try
            {
                // A new file starts empty, so its tables come from the create commands in the XML,
                // because the existence probe in CheckTable fails for each of them.
                if (!File.Exists(f))
                {
                    SQLiteConnection.CreateFile(f);                    
                }
                
                SQLiteConnectionStringBuilder csb = new SQLiteConnectionStringBuilder();
                csb.DataSource = f;

                con = new SQLiteConnection(csb.ConnectionString);

                con.Open();

                
                using (SQLiteCommand c1 = new SQLiteCommand())
                {
                    // The path works only because AppPath ends in a separator. A false result
                    // becomes an exception so the catch below closes the connection and InitDB
                    // returns null, leaving db as it was.
                    if (!CheckTablesByXML(con, AppPath + STR_Chktablexml, c1))
                    {
                        throw new Exception(STR_TableCreationFailed);
                    }
                }

                db = con;
                return con;
            }
            catch (Exception)
            {
                
                if (con != null)
                {
                    if (con.State == ConnectionState.Open || con.State ==ConnectionState.Broken)
                    {
                        con.Close();
                    }
                }

                return null;
            }
        }

        static internal string DBPath
        {
            get
            {
                if (String.IsNullOrEmpty(m_DBPath))
                {
                    m_DBPath = AppPath;
                }
                return m_DBPath;
            }
        }

        /// <summary>
        /// Computed once from the first command-line argument, the program's own path, and cached.
        /// A separator is appended so file names can be added directly: a program at
        /// C:\App\prog.exe gives C:\App\. Either the primary or the alternate separator counts as
        /// already present.
        /// </summary>
        static internal string AppPath
        {
            get
            {
                if (String.IsNullOrEmpty(m_AppPath))
                {
                    string[] s = Environment.GetCommandLineArgs();
                    if (s.Length >= 1)
                    {
                        m_AppPath = Path.GetDirectoryName(s[0]);
                      
                        string DS = new string(Path.DirectorySeparatorChar, 1);
                        string ADS =new string(Path.AltDirectorySeparatorChar, 1);

                        if (!m_AppPath.EndsWith(DS) && !m_AppPath.EndsWith(ADS))
                        {
                            m_AppPath += DS;
                        }
                    }
                }
                return m_AppPath;
            }
        }

        /// <summary>
        /// Does nothing when no connection is held; clearing db lets a later InitDB publish a new
        /// one.
        /// </summary>
        static internal void CloseDB()
        {
            if (db != null)
            {
                db.Close();
                db = null;
            }
        }

        

        /// <summary>
        /// Returns true on all tables valid.
        /// </summary>
        /// <param name="con"></param>
        /// <param name="xmlfile"></param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        static internal bool CheckTablesByXML(IDbConnection con, string xmlfile, IDbCommand cmd)
        {
            
            // Expects table elements with a name attribute and children command (run to create a
            // missing table), excommand (run when the table exists) and notexccommand with a
            // column attribute (run when that column cannot be selected). A missing file returns
            // false without any message.
            if (xmlfile == null || !File.Exists(xmlfile))
            {
                return false;
            }
            ArrayList alist = new ArrayList();
            

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlfile);

                XmlNodeList list = doc.GetElementsByTagName("table"); // <table> 
                foreach (XmlNode node in list)
                {
                    // A table element that fails to parse, such as one lacking the name attribute,
                    // is skipped silently and never checked; the remaining tables still are.
                    try
                    {
                        string tname = node.Attributes["name"].Value; // Get the name of the table
                        if (!node.HasChildNodes)
                        {
                            continue;
                        }

                        TableCommands m = new TableCommands(tname);

                        foreach (XmlNode n in node.ChildNodes)
                        {
                            if (n.NodeType == XmlNodeType.Element)
                            {
                                if (n.Name == "command")
                                {
                                    // when command create the table
                                    m.cmds.Add(n.InnerText.Trim());
                                }
                                else if (n.Name == "excommand")
                                {
                                    // when any execute any alter or check command
                                    m.excmds.Add(n.InnerText.Trim());
                                }
                                else if (n.Name == "notexccommand")
                                {
                                    // if not executed alter
                                    string s = n.Attributes["column"].InnerText;
                                    // Elements naming the same column add to one list, so their
                                    // statements run together when that column is absent.
                                    List<string> l = m.notexccmds.ContainsKey(s) ? m.notexccmds[s] : null;
                                    if (l == null)
                                    {
                                        m.notexccmds[s] = l = new List<string>();
                                    }
                                    s = n.InnerText.Trim();
                                    // One element can hold several statements separated by
                                    // semicolons: "A; B" becomes two entries, A and B, run in that
                                    // order.
                                    string[] sv = s.Split(';');
                                    foreach (string v in sv)
                                    {
                                        l.Add(v.Trim());
                                    }
                                }
                            }
                        }
                        alist.Add(m);
                    }
                    catch
                    {
                    }
                }
                // All tables are parsed before any SQL runs; checks then follow file order and
                // stop at the first table that fails, leaving later tables unchecked.
                foreach (TableCommands m in alist)
                {
                    if (!CheckTable(con, m, cmd))
                        return false;
                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message);
                return false;
            }
            return true;

        }

        

        /// <summary>
        /// Parsed commands for one table: cmds build it when it does not exist, excmds run when it
        /// does, and notexccmds maps a column name to the statements run when that column cannot be
        /// selected.
        /// </summary>
        class TableCommands
        {
            internal string table = string.Empty;
            internal List<string> cmds;
            internal List<string> excmds;
            internal Dictionary<string, List<string>> notexccmds;

            internal TableCommands()
            {
                Init(string.Empty);
            }

            internal TableCommands(string table)
            {
                Init(table);
            }

            void Init(string s)
            {
                table = s;
                cmds = new List<string>();
                excmds = new List<string>();
                notexccmds = new Dictionary<string, List<string>>();
            }

        }

        /// <summary>
        /// Decides whether the table exists by trying SELECT COUNT(*): if the probe throws, the
        /// create commands run; otherwise the excommand list runs and each listed column is probed
        /// in turn. The first failing statement in a list stops that list and makes the result
        /// false. TBLUPDATES rows for the table are deleted after a creation or after at least one
        /// column statement succeeded, and errors from those deletes are ignored.
        /// </summary>
        private static bool CheckTable(IDbConnection con, TableCommands m, IDbCommand c1)
        {
            int p = 0;

            c1.Connection = con;
            // Table and column names go straight into the SQL text because identifiers cannot be
            // bound as parameters.
            c1.CommandText = String.Format("SELECT COUNT(*) FROM {0}", m.table);
            object ao = null;
            try
            {
                ao = c1.ExecuteScalar();
            }
            catch (Exception)
            {
            }

            // A successful COUNT(*) always yields a number, 0 for an empty table, so null here
            // means the probe threw.
            List<string> _cmds = (ao == null ? m.cmds : m.excmds);
            bool retval = true;

            foreach (string ss in _cmds)
            {
                c1.CommandText = ss;
                try
                {
                    c1.ExecuteNonQuery();
                }
                catch
                {
                    retval = false;
                    break;
                }
            }

            if (_cmds == m.excmds)
            {
                int count = m.notexccmds.Count;
                string[] keys = null;
                List<string>[] values = null;
                // A Dictionary's Keys and Values enumerate in matching order, so keys[i] and
                // values[i] stay paired.
                if (count > 0)
                {
                    keys = new string[count];
                    values = new List<string>[count];
                    m.notexccmds.Keys.CopyTo(keys, 0);
                    m.notexccmds.Values.CopyTo(values, 0);
                }
                // A failing statement ends the column loop, but a failed probe only triggers that
                // column's statements; p counts the statements that succeeded and drives the
                // TBLUPDATES cleanup below.
                for (int i = 0; i < count; ++i)
                {
                    bool b = false;
                    try
                    {
                        c1.CommandText = String.Format("SELECT COUNT({0}) FROM {1}",
                                                        keys[i],
                                                        m.table);
                        ao = c1.ExecuteScalar();
                        b = ao != null;

                    }
                    catch
                    {

                    }

                    if (!b)
                    {
                        foreach (string s in values[i])
                        {
                            try
                            {
                                c1.CommandText = s;
                                c1.ExecuteNonQuery();
                                ++p;
                            }
                            catch (Exception err)
                            {
                                MessageBox.Show(err.Message);
                                retval = false;
                                break;
                            }
                        }
                    }
                    if (!retval)
                    {
                        break;
                    }
                }
                if (p > 0)
                //If new fields created, delete from TBLUPDATES
                {
                    try
                    {
                        c1.CommandText = "DELETE FROM TBLUPDATES WHERE TABLENAME=@TABLENAME";
                        IDbDataParameter prm = c1.CreateParameter();
                        prm.ParameterName = "@TABLENAME";
                        prm.Value = m.table;
                        c1.Parameters.Add(prm);
                        c1.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    // The command object is shared with later tables, so the parameter is removed
                    // even when the delete failed.
                    c1.Parameters.Clear();

                }
            }
            // Also runs after a table was created; in that case p is 0, because column statements
            // only run for tables that already existed.
            if (_cmds == m.cmds || p > 0)
            {
                try
                {
                    c1.CommandText = "DELETE FROM TBLUPDATES WHERE TABLENAME=@TABLENAME";
                    IDbDataParameter prm = c1.CreateParameter();
                    prm.ParameterName = "@TABLENAME";
                    prm.Value = m.table;
                    c1.Parameters.Add(prm);
                    c1.ExecuteNonQuery();
                }
                catch
                {
                }
                c1.Parameters.Clear();
            }

            return retval;
        }

        static Form m_Main;
        static MainCommands m_Sql;

        static internal MainCommands Sql
        {
            get { return m_Sql; }
        }
        static internal void SetMainCommands(MainCommands mainCommands)
        {
            m_Sql = mainCommands;
        }

        /// <summary>
        /// Reads the named field as a decimal from an IDataRecord, a DataRow or a DataRowView,
        /// tested in that order, a view being read through its Row. A null value, an unknown field,
        /// an unconvertible value or an argument of any other type gives 0 instead of an error.
        /// </summary>
        static internal decimal SafeReadDecimal<T>(T _dr, string field)
        {
            decimal retval = new decimal(0);
            try
            {
                if (_dr is IDataRecord)
                {
                    IDataRecord idr = _dr as IDataRecord;
                    int i = idr.GetOrdinal(field);
                    retval = (idr.IsDBNull(i) ? new decimal() : Convert.ToDecimal(idr[i]));
                }
                else if (_dr is DataRow)
                {
                    DataRow drr = _dr as DataRow;
                    retval = (drr.IsNull(field) ? new decimal() : Convert.ToDecimal(drr[field]));
                }
                else if (_dr is DataRowView)
                {
                    DataRowView drv = _dr as DataRowView;
                    return SafeReadDecimal<DataRow>(drv.Row, field);
                }
            }
            catch
            {
            }
            return retval;
        }

        /// <summary>
        /// The default is the second button, No, so pressing Enter does not confirm the deletion.
        /// </summary>
        internal static DialogResult ConfirmDeletion()
        {
            return MessageBox.Show("Είστε σίγουροι ότι θέλετε να διαγράψετε την τρέχουσα εγγραφή;", "Επιβεβαίωση Διαγραφής",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        }

        /// <summary>
        /// Takes a KeyPress event's arguments and swallows printable characters other than the
        /// digits 0 to 9, while control keys below 0x20 pass: 'a' (0x61) and '.' (0x2E) are
        /// blocked, '7' (0x37) and Backspace (0x08) go through.
        /// </summary>
        internal static void OnlyDigits(KeyPressEventArgs e)
        {
            e.Handled = (e.KeyChar >= 0x20 && (e.KeyChar < 0x30 || e.KeyChar > 0x39));
        }

        /// <summary>
        /// Reads the Columns schema of the whole database and keeps COLUMN_NAME from rows whose
        /// TABLE_NAME matches tbName ignoring case, in schema order. A name with no matching rows
        /// gives an empty array; a null DB or any other error shows a warning and returns null.
        /// </summary>
        public static string[] GetFieldsList(String tbName)
        {
            List<string> l = new List<string>();
            try
            {
                DataTable dt = DB.GetSchema("Columns");                
                if (dt == null)
                {
                    throw new Exception("Table not found: " + tbName);
                }

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (dt.Rows[i]["TABLE_NAME"].ToString().Equals(tbName, StringComparison.InvariantCultureIgnoreCase))
                    {                        
                        l.Add(Convert.ToString(dt.Rows[i]["COLUMN_NAME"]));
                    }
                }
                return l.ToArray();
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
        }

        public delegate void WithDataReader(IDataReader r);

        /// <summary>
        /// Writes rows of the first table's default view as an upload XML document in ISO-8859-7
        /// into a new MemoryStream. The writer is flushed but not closed, so the stream stays open
        /// and comes back positioned at its end, and a reader has to rewind it first. An empty Afm,
        /// an empty view or any error, such as a null in a converted column, shows a message and
        /// returns null.
        /// </summary>
        public static MemoryStream msFillData(DataSet ds, string User, string Afm, int Branch)
        {
            DateTime now = DateTime.Now;            
            

            MemoryStream ms = new MemoryStream();
            if (string.IsNullOrEmpty(Afm))
            {
                MessageBox.Show("Δεν καθορίστηκε ο ΑΦΜ του εκδότη!", Application.ProductName);
                return null;
            }
            
            
            try
            {
                DataView dv = ds.Tables[0].DefaultView;
                if (dv.Count == 0)
                {
                    MessageBox.Show("Δεν υπάρχουν εγγραφές!", Application.ProductName);
                    return null;
                }


                XmlTextWriter xw = new XmlTextWriter(ms, Encoding.GetEncoding("iso-8859-7"));
                xw.WriteStartDocument();
                xw.WriteWhitespace("\r\n");
                xw.WriteStartElement("upload");
                xw.WriteAttributeString("DateCreated", now.ToString("yyyy-MM-dd"));
                xw.WriteAttributeString("AFM", Afm);

                int I = 0;
                for (int i = 0; i < dv.Count; i++)
                {
                    // Rows with REFID of 0 or less are skipped and do not count toward the limit.
                    if (Convert.ToInt32(dv[i]["REFID"]) > 0)
                    {
                        // An upload holds at most 100 records; the user is told of the rows left out.
                        if (I == 100)
                        {
                            MessageBox.Show("Το αρχείο περιέχει μόνο τις πρώτες 100 εγγραφές!", Application.ProductName);
                            break;
                        }

                        xw.WriteStartElement("parast_d");

                        xw.WriteAttributeString("PARAST_KIND", dv[i]["INVPKIND"].ToString());
                        xw.WriteAttributeString("OP_AFM", dv[i]["VAT"].ToString());
                        xw.WriteAttributeString("op_Descr", String.Format("{0} {1}", dv[i]["SURNAME"].ToString(),
                                                                                     dv[i]["NAME"].ToString()).Trim());
                        xw.WriteAttributeString("DEH_ID", dv[i]["DEH"].ToString());
                        // Commas become dots so the numbers do not depend on a comma decimal
                        // separator: a VATPERC that formats as "24,00" is written as "24.00".
                        xw.WriteAttributeString("FPA", dv[i]["VATPERC"].ToString().Replace(',', '.'));
                        xw.WriteAttributeString("EFK", dv[i]["EFK"].ToString().Replace(',', '.'));
                        xw.WriteAttributeString("QTY", dv[i]["QUA"].ToString().Replace(',', '.'));

                        xw.WriteAttributeString("INVOICE_NUM", 
                            (Convert.ToString(dv[i]["SEQ"]).Trim() + dv[i]["NR"].ToString().Trim()));
                        DateTime dt = Convert.ToDateTime(dv[i]["INVDATE"]);
                        xw.WriteAttributeString("INVOICE_DATE", dt.ToString("yyyy-MM-dd"));
                        // Converting to int first means a value such as "07" is written as "7",
                        // and a null value throws, abandoning the whole export.
                        xw.WriteAttributeString("TRANSPORT_ID",Convert.ToInt32(dv[i]["TRANSPORTCODE"]).ToString());
                        xw.WriteAttributeString("TRANSPORT_NAME",Convert.ToString(dv[i]["TRANSPORTID"]));

                        xw.WriteAttributeString("REF_ID",Convert.ToInt32(dv[i]["REFID"]).ToString());
                        xw.WriteEndElement();
                        xw.WriteWhitespace("\r\n");
                        ++I;
                    }
                }
                xw.WriteEndElement();
                xw.WriteWhitespace("\r\n");
                xw.WriteEndDocument();
                xw.WriteWhitespace("\r\n");
                xw.Flush();


                return ms;
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

        }

        /// <summary>
        /// A span of 23:59:59; added to a date at midnight it gives the last whole second of that
        /// same day.
        /// </summary>
        public static TimeSpan ts235959 = new TimeSpan(23, 59, 59);

        /// <summary>
        /// Matches the DocumentCompleted event signature: when the sender is a WebBrowser it prints
        /// the loaded page and then disposes that control, so the browser cannot be used again; any
        /// other sender is ignored.
        /// </summary>
        public static void PrintDocument(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            WebBrowser wb = sender as WebBrowser;
            if (wb != null)
            {
                wb.Print();
                wb.Dispose();
            }
        }


    }
}
