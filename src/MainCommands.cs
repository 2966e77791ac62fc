/*
 * Builds parameterized SQLite commands against one connection on first request and caches each one
 * for reuse: an insert into LOGBOOK, an insert into LOGBOOK2, and a select over LOGBOOK filtered
 * by NUM and TM ranges. The constructor must supply the connection before any property is read.
 * Callers fill the parameter values by position and execute the returned command themselves.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using Microsoft.Win32;

namespace com.bratanix
{
    class MainCommands
    {
        /// <summary>
        /// Scratch slot reused by each property while it builds a command; the cached commands live
        /// in the three fields below.
        /// </summary>
        SQLiteCommand cmd;
        SQLiteCommand mInsLogRec;
        SQLiteCommand mInsLog2Rec;
        SQLiteCommand mRepCmd;
        Form Owner;
        SQLiteConnection db;

        public SQLiteCommand InsertLog2Record { // ready for use
            get {
                // On first access the command is built; if construction throws, the property
                // returns null and the next access tries again, since the cache stays empty.
                if (mInsLog2Rec == null) {
                    string commText = "INSERT INTO LOGBOOK2 (TM,DESCR) VALUES (?,?)";
                    try {
                        cmd = new SQLiteCommand(commText, db);
                        SQLiteParameterCollection pars = cmd.Parameters;
                        pars.Add("TM", DbType.DateTime);
                        pars.Add("DESCR", DbType.String);
                        mInsLog2Rec = cmd;
                    }  catch {
                    }
                }
                return mInsLog2Rec;
            }
        }

        public SQLiteCommand InsertLogRecord { // ready for use
            get {
                if (mInsLogRec == null) {
                    // The placeholders are positional, so the fifteen parameters must be added in
                    // the same order as the column list.
                    string commText = @"INSERT INTO LOGBOOK (TM,NUM,TID,DESCR,TEMPERATURE,STATE,
                              LOWLIMIT, LOWWINDOW, HIGHLIMIT, HIGHWINDOW, WINDOWMINUTES, RECORDINGSECONDS,
                              SOUNDALARM, SMSALARM, PORTALARM) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                    try {
                        cmd = new SQLiteCommand(commText, db);
                        AddStdLogRecParameters(cmd.Parameters);
                        mInsLogRec = cmd;
                    } catch {
                    }
                }
                return mInsLogRec;
            }
        }

        /// <summary>
        /// The order of these calls fixes which value binds to which column of the LOGBOOK insert.
        /// </summary>
        void AddStdLogRecParameters(SQLiteParameterCollection p) {
            p.Add("TM", DbType.DateTime);
            p.Add("NUM", DbType.SByte);
            p.Add("TID", DbType.String);
            p.Add("DESCR", DbType.String);
            p.Add("TEMPERATURE", DbType.Decimal);
            p.Add("STATE", DbType.SByte);
            p.Add("LOWLIMIT", DbType.Decimal);
            p.Add("LOWWINDOW", DbType.Decimal);
            p.Add("HIGHLIMIT", DbType.Decimal);
            p.Add("HIGHWINDOW", DbType.Decimal);
            p.Add("WINDOWMINUTES", DbType.Int32);
            p.Add("RECORDINGSECONDS", DbType.Int32);
            p.Add("SOUNDALARM", DbType.SByte);
            p.Add("SMSALARM", DbType.SByte);
            p.Add("PORTALARM", DbType.SByte);
        }

        public SQLiteCommand ReportCmd { // ready for use
            get {
                if (mRepCmd == null) {
                    // Both BETWEEN ranges are inclusive: NUM1..NUM2 bound the first pair and
                    // TM1..TM2 the second, so NUM 1 to 3 keeps rows with NUM 1, 2 or 3.
                    string st = @"SELECT * FROM LOGBOOK WHERE NUM BETWEEN ? AND ? AND TM BETWEEN ? AND ?";
                    try {
                        cmd = db.CreateCommand();
                        cmd.CommandText = st;
                        SQLiteParameterCollection pars = cmd.Parameters;
                        pars.Add("NUM1", DbType.Int32);
                        pars.Add("NUM2", DbType.Int32);
                        pars.Add("TM1", DbType.DateTime);
                        pars.Add("TM2", DbType.DateTime);
                        mRepCmd = cmd;
                    } catch {
                    }
                }
                return mRepCmd;
            }
        }

        internal MainCommands(Form f, SQLiteConnection db) {
            Owner = f;
            this.db = db;
        }
  }
}
