using System;
using System.Windows.Forms;

namespace com.bratanix
{
    /// <summary>
    /// Modal dialog that edits a copy of the parameters in a PropertyGrid.
    /// </summary>
    public class ParamForm : Form
    {
        private PropertyGrid m_Grid = new PropertyGrid();

        private ParamForm(ParamsBase p)
        {
            Text = "Παράμετροι";
            Width = 640;
            Height = 520;
            StartPosition = FormStartPosition.CenterScreen;

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Dock = DockStyle.Right;
            Button cancel = new Button();
            cancel.Text = "Άκυρο";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Dock = DockStyle.Right;
            Panel buttons = new Panel();
            buttons.Height = 32;
            buttons.Dock = DockStyle.Bottom;
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            m_Grid.Dock = DockStyle.Fill;
            m_Grid.SelectedObject = p;
            Controls.Add(m_Grid);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Shows a copy of p; OK saves the copy and hands it back in p, Cancel leaves p as it was.
        /// </summary>
        public static DialogResult Show(ref ParamsBase p)
        {
            ParamsBase copy = (ParamsBase)p.Clone();
            using (ParamForm f = new ParamForm(copy))
            {
                DialogResult res = f.ShowDialog();
                if (res == DialogResult.OK)
                {
                    copy.Save();
                    p = copy;
                }
                return res;
            }
        }
    }
}
