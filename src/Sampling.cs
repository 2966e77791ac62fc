using System;

namespace com.bratanix
{
    public class Sampling
    {
        private string I;
        private string V;
        private bool vI;
        private bool vV;
        private bool valid;
        private decimal temp;
        private string id;

        public Sampling()
        {
            temp = decimal.MinValue;
        }

        public void SetI(string I)
        {
            this.I = I;
            if (I.Length == 21)
            {
                vI = true;
                try
                {
                    id = I.Substring(7, 12);
                }
                catch
                {
                }
                if (vV)
                {
                    valid = true;
                }
            }
        }

        public void SetV(string V)
        {
            this.V = V;
            if (V.Length == 9)
            {
                vV = true;
                try
                {
                    string hex = V.Substring(3, 4);
                    // The hex is a signed 16-bit count of hundredths: "0A3C" is 2620, giving
                    // 26.20, and "FF38" is -200, giving -2.00. If parsing fails, temp keeps its
                    // old value, decimal.MinValue on a fresh object, yet the line still counts as
                    // accepted.
                    temp = Convert.ToInt16(hex, 16) / 100m;
                }
                catch
                {
                }
                if (vI)
                {
                    valid = true;
                }
            }
        }

        public bool IsValid
        {
            get { return valid; }
        }

        public decimal Temperature
        {
            get { return temp; }
        }

        public string ID
        {
            get { return id; }
        }
    }
}
