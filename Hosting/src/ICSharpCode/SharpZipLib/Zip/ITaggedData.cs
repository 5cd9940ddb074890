/*
 * Data blocks identified by a short tag that are set from a byte range and read back as bytes,
 * plus a factory that builds one from a tag and a byte range.
 */
using System.Runtime.InteropServices;

namespace ICSharpCode.SharpZipLib.Zip
{
    [ComVisible(false)]
    public interface ITaggedData
    {
        short TagID { get; }

        void SetData(byte[] data, int offset, int count);

        byte[] GetData();
    }

    interface ITaggedDataFactory
    {
        ITaggedData Create(short tag, byte[] data, int offset, int count);
    }
}
