/*
 * Logs hardware and operating-system facts by WMI query. Each nested class names one WMI class and
 * the properties wanted from it, and IWin32 does the querying and printing for all of them. Print
 * writes a bracketed header, then one "Name: Value" line per returned property, through a delegate
 * the caller passes, so the caller decides where the lines go. A WMI error becomes one line for
 * that class instead of escaping, so one failing class does not stop the next one from printing.
 */
using System;
using System.Collections;
using System.Management;

namespace Hosting
{
    /// <summary>
    /// The system facts the log starts with, read through WMI. Where WMI is missing (mono throws
    /// NotImplementedException) each section logs that and the next one goes on.
    /// </summary>
    public static class cOSInfoWMI
    {
        public abstract class IWin32
        {
            public delegate void PrintDelegate(string sMessage);

            /// <summary>
            /// The WMI class to query and the properties asked of it, both fixed by the subclass
            /// constructor.
            /// </summary>
            private readonly string m_sClass;
            private readonly string[] m_aProperties;

            protected IWin32(string sClass, params string[] aProperties)
            {
                m_sClass = sClass;
                m_aProperties = aProperties;
            }

            /// <summary>
            /// The asked properties of every instance of the class, as PropertyData.
            /// </summary>
            public ArrayList GetWMI(ArrayList aProperties)
            {
                ArrayList aResult = new ArrayList();
                // For Win32_LogicalDisk this builds "SELECT Name,FreeSpace,Size FROM
                // Win32_LogicalDisk". The cast to string[] needs every element of aProperties to
                // be a string.
                string sQuery = "SELECT " + string.Join(",", (string[])aProperties.ToArray(typeof(string))) + " FROM " + m_sClass;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(sQuery))
                {
                    // Properties of all instances go into one flat list, instance after instance.
                    // With two disks the list holds the three properties twice, and nothing marks
                    // where one disk ends.
                    foreach (ManagementBaseObject o in searcher.Get())
                    {
                        foreach (PropertyData p in o.Properties)
                        {
                            aResult.Add(p);
                        }
                    }
                }
                return aResult;
            }

            public void Print(PrintDelegate print)
            {
                try
                {
                    // The header is printed before the query runs, so on failure the error line
                    // follows it, after any property lines already printed.
                    print("[" + m_sClass + "]");
                    foreach (PropertyData p in GetWMI(new ArrayList(m_aProperties)))
                    {
                        print(p.Name + ": " + p.Value);
                    }
                }
                catch (Exception e)
                {
                    print(m_sClass + ": " + e.Message);
                }
            }
        }

        public class Win32_ComputerSystem : IWin32
        {
            /// <summary>
            /// Each subclass only fixes the class name and property list passed to the base
            /// constructor.
            /// </summary>
            public Win32_ComputerSystem() : base("Win32_ComputerSystem", "Manufacturer", "Model", "TotalPhysicalMemory") { }
        }

        public class Win32_OperatingSystem : IWin32
        {
            public Win32_OperatingSystem() : base("Win32_OperatingSystem", "Caption", "Version", "CSDVersion", "OSLanguage") { }
        }

        public class Win32_Processor : IWin32
        {
            public Win32_Processor() : base("Win32_Processor", "Name", "NumberOfCores", "MaxClockSpeed") { }
        }

        public class Win32_NetworkAdapterConfiguration : IWin32
        {
            public Win32_NetworkAdapterConfiguration() : base("Win32_NetworkAdapterConfiguration", "Description", "IPEnabled") { }
        }

        public class Win32_LogicalDisk : IWin32
        {
            public Win32_LogicalDisk() : base("Win32_LogicalDisk", "Name", "FreeSpace", "Size") { }
        }

        public class Win32_VideoController : IWin32
        {
            public Win32_VideoController() : base("Win32_VideoController", "Name", "DriverVersion", "AdapterRAM") { }
        }

        public class Win32_SoundDevice : IWin32
        {
            public Win32_SoundDevice() : base("Win32_SoundDevice", "Name") { }
        }
    }
}
