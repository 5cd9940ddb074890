using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.BZip2  {
	/// <summary>
	/// Reads a stream compressed with BZip2
	/// </summary>
	/// <example> This sample shows how to decompress a file
	/// <code>
	/// using System;
	/// using System.IO;
	/// using System.Text;
	/// 
	/// using ICSharpCode.SharpZipLib.Core;
	/// using ICSharpCode.SharpZipLib.BZip2;
	/// 
	/// class MainClass
	/// {
	/// 	public static void Main()
	/// 	{
	/// 		// Use a try/catch to get any exceptions (Argument out of range is common).
	/// 		try
	/// 		{
	/// 			FileStream file = File.OpenRead(@"C:\Documents and Settings\MyDocuments\Examples\ExampleZip.bz2");
	/// 
	/// 			BZip2.Decompress(file, File.Create(@"E:\My Documents\Examples\ExampleZip.jpg"));
	/// 			file.Close();
	/// 		}
	/// 		catch (Exception Ex)
	/// 		{
	/// 			Console.WriteLine("There was a problem with the bzip2, Error Detailed: " + Ex.Message);
	/// 		}
	/// 	}
	/// }
	/// </code>
	/// 
	/// <seealso cref="ICSharpCode.SharpZipLib.BZip2.BZip2InputStream"/>
	/// <seealso cref="ICSharpCode.SharpZipLib.BZip2.BZip2OutputStream"/>
	/// </example>
	public sealed class BZip2
	{
		/// <summary>
		/// The private constructor stops instances; only the static methods are used.
		/// </summary>
		private BZip2()
		{
		}

		/// <summary>
		/// Decompress a bzip2 compressed stream.
		/// </summary>
		/// <param name="inStream">TBD</param>
		/// <param name="outStream">TBD</param>
		public static void Decompress(Stream inStream, Stream outStream)
		{
			if (inStream == null) {
			    throw new System.ArgumentNullException("inStream");
			}
			
			if (outStream == null) {
			    throw new System.ArgumentNullException("outStream");
			}
			
			// The output stream is disposed when decompression ends, so the caller cannot use it
			// afterwards; the input is disposed with the BZip2 reader wrapping it.
			using (outStream) {
				using (BZip2InputStream bzis = new BZip2InputStream(inStream)) {
				
					// Bytes are copied one at a time until ReadByte returns -1 at the end of the
					// stream.
					int count = bzis.ReadByte();
					while (count != -1) {
						outStream.WriteByte((byte)count);
						count = bzis.ReadByte();
					}
				}
			}
		}
		
		/// <summary>
		/// Compress a stream into a bzip2 compressed stream.
		/// </summary>
		/// <param name="inStream">TBD</param>
		/// <param name="outStream">TBD</param>
		/// <param name="blockSize">TBD</param>
		public static void Compress(Stream inStream, Stream outStream, int blockSize)
		{
			if (inStream == null) {
			    throw new System.ArgumentNullException("inStream");
			}
			
			if (outStream == null) {
			    throw new System.ArgumentNullException("outStream");
			}

			// The input stream is disposed here; disposing the BZip2 writer flushes the last block
			// and also ends the output stream.
			using (inStream) {		
				using (BZip2OutputStream bos = new BZip2OutputStream(outStream, blockSize)) {
					int count = inStream.ReadByte();
					while (count != -1) {
						bos.WriteByte((byte)count);
						count = inStream.ReadByte();
					}
				}
			}
		}
	}
	
}
