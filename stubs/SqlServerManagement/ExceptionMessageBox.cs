// Stand-in for Microsoft.SqlServer.MessageBox's ExceptionMessageBox, which no registry serves: shows the
// exception's message with its inner messages in a Windows Forms message box owned by the given window.
using System;
using System.Windows.Forms;

namespace Microsoft.SqlServer.MessageBox
{
    public class ExceptionMessageBox
    {
        private readonly Exception exception;

        public ExceptionMessageBox(Exception exception)
        {
            this.exception = exception;
        }

        public DialogResult Show(IWin32Window owner)
        {
            string text = exception.Message;
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
                text += Environment.NewLine + inner.Message;
            return System.Windows.Forms.MessageBox.Show(owner, text, exception.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
