using System.Collections.Generic;

namespace xScan
{
    /// <summary>
    /// A folder of the cloud as the API sends it; folder holds its subfolders.
    /// </summary>
    public class FolderInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public int typeId { get; set; }
        public bool isReadOnly { get; set; }
        public List<FolderInfo> folder { get; set; }
    }
}
