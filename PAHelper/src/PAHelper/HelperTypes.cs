using System;

namespace PAHelper
{
    /// <summary>One command handed to a worker thread, with the key its return value is kept under.</summary>
    class CallParam
    {
        public string cmd;
        public uint returnCodeKey;
    }

    /// <summary>The state of one PDF or image output, shared by requests for the same URL and format.</summary>
    class ReportStatus
    {
        public bool bInProgress;
        public string outputLocation;
        public DateTime finishedTime;
    }
}
