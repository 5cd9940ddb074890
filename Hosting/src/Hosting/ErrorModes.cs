using System;
using System.Runtime.InteropServices;

namespace Hosting
{
    /// <summary>
    /// Thin wrappers over the kernel32 error-mode calls, with process-wide and per-thread modes
    /// kept apart.
    /// </summary>
    [ComVisible(false)]
    static public class ErrorModes
    {
        // the enum below are defined as a binary flag so that multiple modes can be
        // set at once using bit wise operations
        [FlagsAttribute]
        public enum Modes : uint
        {
            //Use the system default, which is the combination of SEM_FAILCRITICALERRORS and SEM_NOOPENFILEERRORBOX.
            SystemDefault = 0x0,
            //The system does not display the critical-error-handler message box. 
            //	Instead, the system sends the error to the calling process.
            FailCriticalErrors = 0x0001,
            //The system does not display the Windows Error Reporting dialog.
            NoGPFFaultErrorBox = 0x0002,
            //( Windows Server 2003, Windows XP/2000: This value is not supported.) 
            //The system automatically fixes memory alignment faults and makes them invisible to the application. 
            //It does this for the calling process and any descendant processes. 
            //This feature is only supported by certain processor architectures. 
            //After this value is set for a process, subsequent attempts to clear the value are ignored.
            NoAlignmentFaultExcept = 0x0004,
            //The system does not display a message box when it fails to find a file.
            //Instead, the error is returned to the calling process.
            NoOpenFileErrorBox = 0x8000
        }

        [DllImport("KERNEL32.dll", EntryPoint="SetErrorMode")]
        static extern ErrorModes.Modes SetErrorMode(ErrorModes.Modes mode);

        [DllImport("KERNEL32.dll", EntryPoint="GetErrorMode")]
        static public extern ErrorModes.Modes GetErrorMode();

        /// <summary>
        /// The thread error-mode entry points exist only on Windows 7 and later; on older systems
        /// calling them throws EntryPointNotFoundException.
        /// </summary>
        [DllImport("KERNEL32.dll", EntryPoint="SetThreadErrorMode")]
        static extern bool SetThreadErrorMode(ErrorModes.Modes mode, out ErrorModes.Modes oldMode);

        [DllImport("KERNEL32.dll", EntryPoint="GetThreadErrorMode")]
        static public extern ErrorModes.Modes GetThreadErrorMode();

        // -----------------------------------------------
        // The SetErrorMode part
        static public void AddErrorModes(ErrorModes.Modes mode)
        {
            // SetErrorMode replaces the whole mode, so the current flags are read and ORed with
            // the new ones to keep flags set elsewhere.
            ErrorModes.SetErrorMode(GetErrorMode() | mode);
        }
        static public void RemoveErrorModes(ErrorModes.Modes mode)
        {
            // Clears only the given bits, e.g. 0x8001 minus FailCriticalErrors leaves 0x8000.
            // NoAlignmentFaultExcept stays set whatever is passed here.
            ErrorModes.SetErrorMode((ErrorModes.Modes)((uint)GetErrorMode() & ~(uint)mode));
        }

        // -----------------------------------------------
        // The SetThreadErrorMode part
        static public bool AddThreadErrorModes(ErrorModes.Modes mode)
        {
            ErrorModes.Modes oldMode;
            // The previous mode is thrown away; the result only says whether the thread call
            // succeeded.
            return ErrorModes.SetThreadErrorMode(ErrorModes.GetThreadErrorMode() | mode, out oldMode);
        }
        static public bool RemoveThreadErrorModes(ErrorModes.Modes mode)
        {
            ErrorModes.Modes oldMode;
            return ErrorModes.SetThreadErrorMode((ErrorModes.Modes)((uint)ErrorModes.GetThreadErrorMode() & ~(uint)mode), out oldMode);
        }
    }
}
