// Stand-in for a third-party installer: the plug-in the launcher's TPI manager loads (the
// SampleInstaller class) and, in the same assembly, its setup program (Main). The setup writes
// the registry key that IsInstalled looks for and ends with the exit code written in
// SampleInstaller.result beside it (0 when there is none): 0 installed, 2 installed but a
// restart is needed, anything else failed.
using System;
using System.IO;
using Microsoft.Win32;

public class SampleInstaller : TPI.ThirdPartyInstaller
{
    public const string KEY = @"SOFTWARE\CYREVIA Sample Runtime";

    public SampleInstaller() : base("Sample Runtime", "1.0", "/quiet")
    {
    }

    public override bool IsInstalled()
    {
        return FindKey(KEY);
    }

    public override bool CanInstall(out string reason)
    {
        reason = Environment.Is64BitOperatingSystem ? null : "needs a 64-bit system";
        return null == reason;
    }

    protected override TPI.InstallationResult GetInstallationResult(int returningCode)
    {
        return new TPI.InstallationResult(0 == returningCode || 2 == returningCode, 2 == returningCode, returningCode);
    }
}

/// <summary>
/// The setup program; apart from the plug-in class, which needs the launcher beside it.
/// </summary>
static class Setup
{
    static int Main(string[] args)
    {
        string sResult = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleInstaller.result");
        int nCode = File.Exists(sResult) ? int.Parse(File.ReadAllText(sResult).Trim()) : 0;
        if (0 == nCode || 2 == nCode)
        {
            Registry.LocalMachine.CreateSubKey(SampleInstaller.KEY).SetValue("Version", "1.0");
        }
        return nCode;
    }
}
