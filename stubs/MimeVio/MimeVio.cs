// Stand-in for MimeVio.exe, the product's app, which this source does not hold. The installer puts it in the
// installation folder, checks its hash, points the shortcuts at it and starts it after an install; this stand-in
// only shows what it is and where it runs, and closes when the message is closed.
using System;
using System.Windows.Forms;

static class MimeVio
{
    [STAThread]
    static void Main()
    {
        MessageBox.Show("MimeVio stand-in: the product's app is not part of this source.\n\n" + Application.StartupPath, "MimeVio");
    }
}
