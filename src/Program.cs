/*
 * Runs the Windows Forms message loop for the main form on a single-threaded apartment thread.
 */
namespace QwikProgram2v2
{
    using System;
    using System.Windows.Forms;

    enum QP2State { ready, busy }

    enum QP2Task { detectAutoLoad, detect, downloadHex, downloadFW }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new QwikProgram2Form());
        }
    }
}
