using System.Collections.Generic;
using Newtonsoft.Json;

namespace xScan
{
    /// <summary>
    /// A folder or room in the favourites window and a saved favourite folder. Parent is only
    /// used to build the folder path and is not serialized.
    /// </summary>
    public class ScanFolderEntry
    {
        public string FolderName { get; set; }
        public string FolderId { get; set; }
        public bool IsReadOnly { get; set; }
        public string RoomId { get; set; }
        public string RoomName { get; set; }
        [JsonIgnore]
        public ScanFolderEntry Parent { get; set; }
        public List<ScanFolderEntry> Folders { get; set; }
    }
}
