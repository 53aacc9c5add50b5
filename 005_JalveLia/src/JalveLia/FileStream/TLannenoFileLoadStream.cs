/*
 * Wraps gzip-compressed input in a decompressing GZipStream, exposed through the gZipStream
 * property, built either from a file path or from a stream the caller supplies.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

#pragma warning disable CS8618
namespace JalveLia.FileStream {
    public class TLannenoFileLoadStream {

	    public TLannenoFileLoadStream(string fileName) {

		    var memStream = new MemoryStream();
		    var memStreamEncoded = new MemoryStream();
		    var stream = new System.IO.FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
		    stream.Position = 0;

		    stream.CopyTo(memStreamEncoded);
		    stream.Position = 0;
		    var x = Encoding.UTF8.GetString(memStreamEncoded.ToArray());

		    // leaveOpen is true so that disposing this first decompressor does not close the file
		    // stream, which is rewound and wrapped again below.
		    gZipStream = new GZipStream(stream, CompressionMode.Decompress, true);
		    gZipStream.CopyTo(memStream);
		    gZipStream.Dispose();
		    stream.Position = 0;
		    // This GZipStream is created without leaveOpen, so it owns the file stream, and
		    // disposing gZipStream closes the file as well.
		    gZipStream = new GZipStream(stream, CompressionMode.Decompress);

		    var x1 = Encoding.UTF8.GetString(memStream.ToArray());
	    }

	    public TLannenoFileLoadStream(Stream stream) {

		    // Decompression starts at the stream's current position, and the GZipStream takes
		    // ownership of the stream passed in.
		    gZipStream = new GZipStream(stream, CompressionMode.Decompress);
	    }

	    public GZipStream gZipStream { get; set; }
    }

}
#pragma warning restore CS8618
