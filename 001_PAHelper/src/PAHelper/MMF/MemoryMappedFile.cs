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


} // MemoryMappedFile
