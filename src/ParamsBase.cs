/*
 * Abstract base for settings kept in the registry. Subclasses implement Save, Load and Clone and
 * use the protected helpers. Each helper opens Software\key, or a subkey of it, reads or writes,
 * and closes the key again. A serial port's settings go in a subkey of their own, and loading
 * applies them to a port object the caller passes in.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using Microsoft.Win32;

namespace com.bratanix
{
    /// <summary>
    /// Settings kept in the registry under Software\key, of HKLM when localmachine, else of HKCU.
    /// </summary>
    [Serializable]
    public abstract class ParamsBase : ICloneable
    {
        /// <summary>
        /// Chooses the hive: HKLM when true, HKCU when false. Fixed for the object's lifetime.
        /// </summary>
        private bool m_LocalMachine;
        private string m_Key;

        public ParamsBase(bool localmachine, string key)
        {
            m_LocalMachine = localmachine;
            m_Key = key;
        }

        [Browsable(false)]
        public string RegistryString
        {
            get { return m_Key; }
        }

        /// <summary>
        /// CreateSubKey opens the key with write access and creates it when missing, so even a Load
        /// leaves an empty key behind. A null sub gives Software\key itself.
        /// </summary>
        private RegistryKey OpenKey(string sub)
        {
            RegistryKey root = m_LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
            return root.CreateSubKey(@"Software\" + m_Key + (sub == null ? "" : @"\" + sub));
        }

        protected void SaveValue(string name, string value)
        {
            using (RegistryKey rk = OpenKey(null))
            {
                // RegistryKey.SetValue throws on a null value, so null is stored as an empty
                // string.
                rk.SetValue(name, value ?? string.Empty);
            }
        }

        protected string LoadString(string name, string def)
        {
            using (RegistryKey rk = OpenKey(null))
            {
                // A value that is missing, or stored as something other than a string, gives def.
                return (rk.GetValue(name) as string) ?? def;
            }
        }

        protected void SavePort(string name, SerialPort port)
        {
            using (RegistryKey rk = OpenKey(name))
            {
                rk.SetValue("PortName", port.PortName);
                rk.SetValue("BaudRate", port.BaudRate);
                rk.SetValue("Parity", (int)port.Parity);
                rk.SetValue("DataBits", port.DataBits);
                rk.SetValue("StopBits", (int)port.StopBits);
                rk.SetValue("Handshake", (int)port.Handshake);
            }
        }

        protected SerialPort LoadPort(string name, SerialPort port)
        {
            using (RegistryKey rk = OpenKey(name))
            {
                // The name goes in first, through CheckAndReturnPort, because that closes an open
                // port. The port comes back closed, and the caller must open it again.
                CheckAndReturnPort((rk.GetValue("PortName") as string) ?? port.PortName, port);
                // Enums were written as their int values, so each is read as an int, with the
                // port's current setting as the default, and cast back.
                port.BaudRate = (int)rk.GetValue("BaudRate", port.BaudRate);
                port.Parity = (Parity)rk.GetValue("Parity", (int)port.Parity);
                port.DataBits = (int)rk.GetValue("DataBits", port.DataBits);
                port.StopBits = (StopBits)rk.GetValue("StopBits", (int)port.StopBits);
                port.Handshake = (Handshake)rk.GetValue("Handshake", (int)port.Handshake);
            }
            return port;
        }

        /// <summary>
        /// Sets the name on the port, closing it first when it is open, and returns the port.
        /// </summary>
        protected SerialPort CheckAndReturnPort(string name, SerialPort port)
        {
            // SerialPort refuses a new PortName while the port is open, hence the close.
            if (port.IsOpen)
            {
                port.Close();
            }
            port.PortName = name;
            return port;
        }

        public abstract void Save();

        public abstract void Load();

        public abstract object Clone();
    }
}
