/*
 * A window whose only content is a read-only log box, plus a tray icon for balloon messages. Both
 * are changed only through OnWindowThread, so any thread may call the logging and notification
 * methods.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalraRix
{
    public class frmSign : Form
    {
        public bool paymentSignStart;
        readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        readonly NotifyIcon notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Digital signature component", Visible = true };

        public frmSign()
        {
            Text = "Digital signature component";
            Size = new Size(600, 400);
            Controls.Add(log);
        }

        public void AppendLog(string message, Exception ex)
        {
            // For example, the message "Signed" with an exception whose Message is "x", logged at
            // 14:05:09, gives "14:05:09 Signed: x" followed by a newline.
            string line = DateTime.Now.ToString("HH:mm:ss ") + message + (ex == null ? "" : ": " + ex.Message) + Environment.NewLine;
            OnWindowThread(() => log.AppendText(line));
        }

        public void AppendDebugLog(string message, Exception ex)
        {
            AppendLog("Debug: " + message, ex);
        }

        public void ShowBalloonNotification(string title, string text, int timeout)
        {
            OnWindowThread(() => notifyIcon.ShowBalloonTip(timeout, title, text, ToolTipIcon.Info));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tray icon is not in Controls, so base.Dispose would not dispose it.
                notifyIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        // The server calls in from its own threads; the window's controls are changed on the window's thread.
        void OnWindowThread(Action action)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the action and returns at once, so the calling thread does
                // not wait for the window to update.
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
