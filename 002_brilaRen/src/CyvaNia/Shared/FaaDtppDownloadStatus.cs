/*
 * Holds the state of a download as plain settable properties: running, completed and failed flags,
 * file and byte counts, a message, the current file, a folder, and optional start and finish
 * times.
 */
using System;

namespace CyvaNia.Shared
{
	public class FaaDtppDownloadStatus
	{
		public bool Running { get; set; }
		public bool Completed { get; set; }
		public bool Failed { get; set; }
		public int FilesTotal { get; set; }
		public int FilesDone { get; set; }
		public long BytesReceived { get; set; }
		public long? TotalBytes { get; set; }
		public string Message { get; set; } = "";
		public string CurrentFile { get; set; } = "";
		public string Folder { get; set; } = "";
		public DateTime? StartedUtc { get; set; }
		public DateTime? FinishedUtc { get; set; }
	}
}
