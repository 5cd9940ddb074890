/*
 * Holds two long offsets, SizePatchOffset and CrcPatchOffset, as plain get/set properties with no
 * validation or other logic.
 */
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Checksum;

namespace ICSharpCode.SharpZipLib.Zip
{
	internal class EntryPatchData {
		long sizePatchOffset_;
		long crcPatchOffset_;
		
		public long SizePatchOffset {
			get { return sizePatchOffset_; }
			set { sizePatchOffset_ = value; }
		}
		
		public long CrcPatchOffset {
			get { return crcPatchOffset_; }
			set { crcPatchOffset_ = value; }
		}
	}
}
