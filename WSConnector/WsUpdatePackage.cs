using System.Collections.Generic;

namespace WSConnector
{
    // The hub's answer to /LabSync/UpdateInfo: result code, version and its files.
    public class WsUpdatePackage
    {
        public string Result { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string Date { get; set; }
        /// <summary>
        /// Created with the object and has no setter, so it is never null; fill it with Add, not by
        /// assignment.
        /// </summary>
        public List<WsUpdateFile> Files { get; } = new List<WsUpdateFile>();
    }

    public class WsUpdateFile
    {
        public string FileName { get; set; }
        public long Size { get; set; }
        public string Version { get; set; }
        public string Hash { get; set; }
    }
}
