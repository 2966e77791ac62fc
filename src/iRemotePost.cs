/*
 * Sends form-encoded name and value pairs to a URL on a thread-pool thread, so Send returns at
 * once. The reply, or an error's message, is then raised through Process on the owner form's
 * thread.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace com.bratanix
{
    public delegate void ProcessHandler(object sender, string response);

    /// <summary>
    /// Posts VarNames and VarValues form-encoded to a URL off the UI thread and raises Process
    /// with the answer (or the error's message) on the owner's UI thread.
    /// </summary>
    public class iRemotePost
    {
        private Form m_Owner;
        private string m_Url;

        public string[] VarNames;
        public string[] VarValues;

        public event ProcessHandler Process;

        public iRemotePost(Form owner, string url)
        {
            m_Owner = owner;
            m_Url = url;
        }

        public void Send()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string response;
                try
                {
                    StringBuilder sb = new StringBuilder();
                    // VarNames sets the count. A VarValues shorter than it throws inside the try,
                    // so the listeners get that exception's message.
                    for (int i = 0; i < VarNames.Length; i++)
                    {
                        // Both halves are escaped, and the first pair has no '&'. For example,
                        // names a and b with values "x y" and null give a=x%20y&b=.
                        sb.AppendFormat("{0}{1}={2}", i == 0 ? "" : "&", Uri.EscapeDataString(VarNames[i]),
                            Uri.EscapeDataString(VarValues[i] ?? string.Empty));
                    }
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        response = wc.UploadString(m_Url, sb.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Connection failures and error statuses become plain text here, so a listener
                    // cannot tell them from a reply by type, only by content.
                    response = ex.Message;
                }
                if (Process != null)
                {
                    // Posts the handler to the owner's message loop. With no listener, the reply
                    // is dropped.
                    m_Owner.BeginInvoke(Process, this, response);
                }
            });
        }
    }
}
