namespace NVXTool
{
	/// <summary>
	/// Progress of one upload: the bytes sent so far out of the whole size.
	/// </summary>
	public class UploadProgress
	{
		public long Filesize { get; set; }

		public long Uploaded { get; set; }
	}
}
