/*
 * Offers the serial port names the system reports as a drop-down list under a PropertyGrid value.
 * A click picks a name. Closing the list without a pick keeps the current value.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO.Ports;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace com.bratanix
{
    /// <summary>
    /// Drop-down list of the machine's serial ports; a name typed in the grid is kept as well.
    /// </summary>
    public class PortNameEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService es = provider == null ? null :
                provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            // Outside an editor service, for example when there is no grid, the value stays
            // unchanged.
            if (es == null)
            {
                return value;
            }
            ListBox lb = new ListBox();
            lb.Items.AddRange(SerialPort.GetPortNames());
            // A value that is not among the names leaves nothing selected.
            lb.SelectedItem = value;
            lb.Click += delegate { es.CloseDropDown(); };
            es.DropDownControl(lb);
            return lb.SelectedItem ?? value;
        }
    }
}
