using System.Runtime.InteropServices;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace ICSharpCode.SharpZipLib.Zip
{
#if FX11PLUS
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
#else
	[ComVisible(false)]
#endif
	public class DescriptorData
	{
		long size;
		long compressedSize;
		long crc;
		
		public long CompressedSize {
			get { return compressedSize; }
			set { compressedSize = value; }
		}
		
		public long Size {
			get { return size; }
			set { size = value; }
		}
		
		public long Crc {
			get { return crc; } 
			set { crc = (value & 0xffffffff); }
		}
	}
}
