using System;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;

namespace GalviNix.model
{
    /// <summary>
    /// Base for settings read from the board; each read either completes with CallSettingRead or
    /// times out after one second with ReadSuccessfully false.
    /// </summary>
    public abstract class BoardSetting 
    {
        public int Index { get; protected set; }
        public bool Written { get; set; }

        public event EventHandler<SettingReadEventArgs> SettingRead;

        /// <summary>
        /// Timeout timer to ensure some response from board after setting read - prevents, e.g. 
        /// the GUI launch hanging if the copm port can't be read
        /// </summary>
        private Timer timeoutTimer = new Timer();
        private int readPending;


        public BoardSetting()
        {
            timeoutTimer.Interval = 1000;
            // Fires once only; a timeout reports failure a single time per ReadInitiated.
            timeoutTimer.AutoReset = false;
            timeoutTimer.Elapsed += (s, e) => 
                { if (System.Threading.Interlocked.Exchange(ref readPending, 0) == 1) SettingRead?.Invoke(this, new SettingReadEventArgs(false)); };
        }

        public void ReadInitiated()
        {
            readPending = 1;
            timeoutTimer.Start();
        }

        public void CallSettingRead()
        {
            // Stopping first, and clearing the pending read, keeps a timeout already queued from
            // reporting failure after a successful read.
            timeoutTimer.Stop();
            readPending = 0;
            SettingRead?.Invoke(this, new SettingReadEventArgs(true));
        }
    }

    public class SettingReadEventArgs : EventArgs
    {
        public bool ReadSuccessfully { get; private set; }

        public SettingReadEventArgs(bool readSuccessfully)
        {
            ReadSuccessfully = readSuccessfully;
        }
    }
}
