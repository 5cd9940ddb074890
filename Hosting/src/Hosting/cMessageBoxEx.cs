/*
 * Shows a standard message box whose button captions are replaced with localized text, and
 * restarts the machine when the relabeled Yes button is chosen. Show installs a CBT hook for this
 * thread, calls MessageBox.Show, and removes the hook in a finally block. While the dialog is up,
 * the hook procedure rewrites the captions whenever a window on this thread is about to be
 * activated. The hook handle and the delegate live in static fields shared by both hook
 * procedures, so calls to Show must not overlap.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace Hosting
{
    internal class cMessageBoxEx
    {
        /// <summary>
        /// These are Win32 values: WH_CBT selects the computer-based-training hook type, and
        /// HCBT_ACTIVATE is the CBT code sent just before a window is activated.
        /// </summary>
        const long WH_CBT = 5L;
        const long HCBT_ACTIVATE    = 5L;

        delegate int HookProc(int nCode, IntPtr wParam, IntPtr lParam);


        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int CallNextHookEx(int idHook, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool UnhookWindowsHookEx(int idHook);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SetDlgItemText(IntPtr hWnd, int nIDDlgItem, string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetDlgItemText(IntPtr hWnd, int nIDDlgItem, ref string lpString, int nMaxCount);

        /// <summary>
        /// Holds the handle returned by SetWindowsHookEx. It is passed to CallNextHookEx so that
        /// other hooks in the chain still run.
        /// </summary>
        static int m_hHook = 0;

        /// <summary>
        /// Kept in a static field so the delegate handed to native code is not garbage-collected
        /// while the hook is installed.
        /// </summary>
        static HookProc m_dlgHookProc;

        /// <summary>
        /// For HCBT_ACTIVATE, wParam is the handle of the window being activated. Dialog button
        /// control IDs equal the DialogResult values (OK is 1, No is 7), so each SetDlgItemText
        /// call targets one button; Yes and No become reboot-now and reboot-later. Calls for
        /// buttons the box lacks simply find no control.
        /// </summary>
        static int DialogHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // parse the message.
            if (nCode < 0)  // do not process message 
            {
                return CallNextHookEx(m_hHook, nCode, wParam, lParam);
            }
            // notification that a window is about to be activated
            if (nCode == HCBT_ACTIVATE)
            {
                SetDlgItemText(wParam, (int)DialogResult.OK, cLocalizationTable.OK);
                SetDlgItemText(wParam, (int)DialogResult.Cancel, cLocalizationTable.Cancel);
                SetDlgItemText(wParam, (int)DialogResult.Abort, cLocalizationTable.Abort);
                SetDlgItemText(wParam, (int)DialogResult.Retry, cLocalizationTable.Retry);
                SetDlgItemText(wParam, (int)DialogResult.Ignore, cLocalizationTable.Ignore);
                SetDlgItemText(wParam, (int)DialogResult.Yes, cLocalizationTable.RebootNow);
                SetDlgItemText(wParam, (int)DialogResult.No, cLocalizationTable.RebootLater);
            }
            return CallNextHookEx(m_hHook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Used for the OK-only box; it relabels just OK plus Yes and No.
        /// </summary>
        static int DialogHookProcOnlyOneMessageBox(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // parse the message.
            if (nCode < 0)  // do not process message 
            {
                return CallNextHookEx(m_hHook, nCode, wParam, lParam);
            }
            // notification that a window is about to be activated
            if (nCode == HCBT_ACTIVATE)
            {
                SetDlgItemText(wParam, (int)DialogResult.OK, cLocalizationTable.OK);
                SetDlgItemText(wParam, (int)DialogResult.Yes, cLocalizationTable.RebootNow);
                SetDlgItemText(wParam, (int)DialogResult.No, cLocalizationTable.RebootLater);
            }
            return CallNextHookEx(m_hHook, nCode, wParam, lParam);
        }
        
        /// <summary>
        /// The values match DialogResult, so the result of MessageBox.Show converts directly.
        /// DialogResult.None, which is 0, has no named member here.
        /// </summary>
        public enum etID_BUTTON
        {
            OK = 1, CANCEL = 2, ABORT = 3, RETRY = 4, IGNORE = 5, REBOOT_NOW = 6, REBOOT_LATER = 7
        };

        /// <summary>
        /// The values match MessageBoxButtons and are cast straight to it; REBOOT_Now_Later, which
        /// is 4, is the YesNo layout.
        /// </summary>
        public enum etID_BUTTON_TYPE
        {
            OK = 0, OKCancel = 1, AbortRetryIgnore = 2, YesNoCancel = 3, REBOOT_Now_Later = 4, RetryCancel = 5,
        };
       
        public static etID_BUTTON Show(string strMsg, etID_BUTTON_TYPE eButtonType, MessageBoxIcon eIcon, MessageBoxDefaultButton eDefaultButton)
        {
            DialogResult dr = DialogResult.None;

            try
            {
                if (etID_BUTTON_TYPE.OK == eButtonType)
                {
                    m_dlgHookProc = new HookProc(DialogHookProcOnlyOneMessageBox);
                }
                else
                {
                    m_dlgHookProc = new HookProc(DialogHookProc);
                }
                // Passing a null module handle together with the current thread ID scopes the hook
                // to this thread, which is the thread that will own the message box.
                m_hHook = SetWindowsHookEx((int)WH_CBT, m_dlgHookProc, (IntPtr)0, (int)GetCurrentThreadId());

                dr = MessageBox.Show(strMsg, "CYREVIA Launcher", (MessageBoxButtons)eButtonType, eIcon, eDefaultButton);
                
                cLog.Warning(strMsg);

                // Yes carries the reboot-now caption in both hook procedures, so choosing it
                // starts a restart ten seconds later through the system shutdown command.
                if (DialogResult.Yes == dr)
                {
                    Process.Start("Shutdown", "-r -t 10"); // No dialog since we have custom dialog
                }
            }
            catch (Exception ex)
            {
                cLog.WarningWithStackFrame(ex.Message);
            }
            finally
            {
                // Runs even when showing the box throws, so the hook is removed before this call
                // returns.
                UnhookWindowsHookEx(m_hHook);
            }

            cLog.Write("[" + dr.ToString() + "] " + dr);
            // If an exception kept the box from returning a choice, dr is still None and the
            // caller receives 0.
            return (etID_BUTTON)dr;
        }

        /// <summary>
        /// Puts the default focus on the first button.
        /// </summary>
        public static etID_BUTTON Show(string strMsg, etID_BUTTON_TYPE eButtonType, MessageBoxIcon eIcon)
        {
            return Show(strMsg, eButtonType, eIcon, MessageBoxDefaultButton.Button1);
        }
    }
}
