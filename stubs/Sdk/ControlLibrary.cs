// Stand-in for the broadcaster host's control library (not the real one).
using System;
using System.Windows.Forms;

namespace XSplit.ControlLibrary
{
    public class BorderlessTextField : TextBox
    {
        public BorderlessTextField() { BorderStyle = BorderStyle.FixedSingle; }
    }

    public static class frmMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }

    /// <summary>Shows the wait cursor until disposed.</summary>
    public class WaitCursor : IDisposable
    {
        readonly Cursor previous = Cursor.Current;

        public WaitCursor() { Cursor.Current = Cursors.WaitCursor; }

        public void Dispose() { Cursor.Current = previous; }
    }
}
