/*
 * Wraps a named shared-memory map so it can be created or opened by name, and so a window of it
 * can be read and written as an ordinary stream. Create must run before MapView, because MapView
 * builds its view accessor on the map that Create stores. The stream is set up over the accessor's
 * handle and pointer offset, so seeks, reads and writes land directly in the mapped bytes.
 */
using System;
using System.Web;

namespace PAHelper.MMF 
{
	[Flags]
	public enum MapProtection:int 
	{
		PageNone = 0x0,
		PageReadOnly = 0x02,
		PageReadWrite = 0x04,
		PageWriteCopy = 0x08,
		SecImage = 0x1000000,
		SecReserve = 0x4000000,
		SecCommit = 0x8000000,
		SecNoCache = 0x10000000,
        }

	public enum MapAccess:int 
	{
		FileMapCopy = 0x0001,
		FileMapWrite = 0x0002,
		FileMapRead = 0x0004,
		FileMapAllAccess = 0x001f
        }

	/// <summary>A named map of shared memory, created or opened by name.</summary>
	public class MemoryMappedFile
	{
		private System.IO.MemoryMappedFiles.MemoryMappedFile m_map;

		public void Create(uint size, string name)
		{
			// If a map with this name already exists, it is opened instead of created, so two
			// processes that pass the same name share the same bytes.
			m_map = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(name, size);
		}

		public MapViewStream MapView(MapAccess access, long offset, uint size)
		{
			// Only an exact FileMapRead gives a read-only view; every other value, including
			// FileMapAllAccess or FileMapRead combined with another flag, maps read-write.
			bool readOnly = MapAccess.FileMapRead == access;
			return new MapViewStream(m_map.CreateViewAccessor(offset, size,
				readOnly ? System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read : System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite),
				size, readOnly ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite);
		}
	}

	/// <summary>A stream that reads, writes and seeks one view of a map.</summary>
	public class MapViewStream : System.IO.UnmanagedMemoryStream
	{
		/// <summary>
		/// Holds the accessor for as long as the stream exists, since the stream reads through the
		/// accessor's handle.
		/// </summary>
		private System.IO.MemoryMappedFiles.MemoryMappedViewAccessor m_view;

		internal MapViewStream(System.IO.MemoryMappedFiles.MemoryMappedViewAccessor view, uint size, System.IO.FileAccess access)
		{
			m_view = view;
			Initialize(view.SafeMemoryMappedViewHandle, view.PointerOffset, size, access);
		}
	}
} // MemoryMappedFile
