using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;


namespace NVXTool
{
	/// <summary>
	/// Helper class that allows for an HttpContent object to be created with a Stream so C# will properly
	/// track the progress of upload
	/// </summary>
	internal class ProgressableStreamContent : System.Net.Http.HttpContent
	{
		/// <summary>
		/// Default Buffer Size is 4K
		/// </summary>
		private const int defaultBufferSize = 4096;

		/// <summary>
		/// This is the content being uploaded
		/// </summary>
		private Stream content;

		/// <summary>
		/// This is the size of the buffer to be used
		/// </summary>
		private int bufferSize;

		/// <summary>
		/// Flag indicating that the content is being uploaded
		/// </summary>
		private bool contentConsumed;

		/// <summary>
		/// This is the UploadProgress class to track the progress of upload
		/// </summary>
		private UploadProgress Uploader;

		/// <summary>
		/// Constructor that uses default 4k buffer size
		/// </summary>
		/// <param name="content">Stream of data to be uploaded</param>
		/// <param name="Uploader">UploadProgress to track progress</param>
		public ProgressableStreamContent(Stream content, UploadProgress Uploader) : this(content, defaultBufferSize, Uploader)
		{
		}

		/// <summary>
		/// Constructor tha uses spcified buffer size 
		/// </summary>
		/// <param name="content">Stream of data to be posted</param>
		/// <param name="bufferSize">size of buffer to be used</param>
		/// <param name="Uploader">Progress of upload</param>
		public ProgressableStreamContent(Stream content, int bufferSize, UploadProgress Uploader)
		{
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}

			// A zero-length buffer would make every Read return 0 and end the upload before any
			// bytes are sent.
			if (bufferSize <= 0)
			{
				throw new ArgumentOutOfRangeException("bufferSize");
			}

			this.content = content;
			this.bufferSize = bufferSize;
			this.Uploader = Uploader;
		}

		/// <summary>
		/// Called to perform the Serialize to Stream for the HttpContent Base Class
		/// </summary>
		/// <param name="stream">Stream to be written to</param>
		/// <param name="context">More that we really don't care about</param>
		/// <returns>Task indicating that this method has completed</returns>
		protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
		{
			// PrepareContent runs on the calling thread before the task starts, so sending a
			// stream that cannot seek a second time throws at once instead of faulting the
			// returned task.
			PrepareContent();

			return Task.Run(() =>
			{
				var buffer = new Byte[this.bufferSize];
				long size = content.Length;
				int uploaded = 0;

                // Filesize is set before the first chunk so progress can be read as Uploaded over
                // Filesize; a 10000-byte stream with the 4096 buffer reports 4096, 8192, then
                // 10000.
                Uploader.Filesize = size;

				// The source stays open so a resend can rewind it; Dispose closes it.
				while (true)
				{
					int length = content.Read(buffer, 0, buffer.Length);
					if (length <= 0) break;

                    Uploader.Uploaded = (uploaded += length);
					try
					{
						stream.Write(buffer, 0, length);
					}
					catch (Exception)
					{
						// A failed write fails the send instead of ending it as complete.
						throw;
					}
				}
			});
		}

		/// <summary>
		/// Indicates that we can compute the length of the stream
		/// </summary>
		/// <param name="length">size of stream being uploaded</param>
		/// <returns>True</returns>
		protected override bool TryComputeLength(out long length)
		{
			// Returning true lets HttpClient send a Content-Length header rather than chunked
			// transfer, and that needs a stream whose Length is known.
			length = content.Length;
			return true;
		}

		/// <summary>
		/// Called to dispose of the content being upload from
		/// </summary>
		/// <param name="disposing">True when disposing</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				content.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Called to prepare the stream to be read from
		/// </summary>
		private void PrepareContent()
		{
			// A second serialization, such as a resend, rewinds a seekable stream to the start;
			// any other stream can be sent only once.
			if (contentConsumed)
			{
				if (content.CanSeek)
				{
					content.Position = 0;
				}
				else
				{
					throw new InvalidOperationException("SR.net_http_content_stream_already_read");
				}
			}

			contentConsumed = true;
		}
	}
}
