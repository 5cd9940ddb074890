/*
 * Delegate types for scan callbacks. Each takes the sender plus an event-args object:
 * ScanEventArgs for file events, ScanFailureEventArgs for file or directory failures, and
 * DirectoryEventArgs or ProgressEventArgs for directories and progress.
 */
using System.Runtime.InteropServices;

namespace ICSharpCode.SharpZipLib.Core
{
    [ComVisible(false)]
    public delegate void CompletedFileHandler(object sender, ScanEventArgs e);

    [ComVisible(false)]
    public delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);

    [ComVisible(false)]
    public delegate void FileFailureHandler(object sender, ScanFailureEventArgs e);

    [ComVisible(false)]
    public delegate void ProcessDirectoryHandler(object sender, DirectoryEventArgs e);

    [ComVisible(false)]
    public delegate void ProcessFileHandler(object sender, ScanEventArgs e);

    [ComVisible(false)]
    public delegate void ProgressHandler(object sender, ProgressEventArgs e);
}
