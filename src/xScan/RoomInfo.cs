namespace xScan
{
    /// <summary>
    /// An account of the user ("Mein Konto" or a team room) as the API sends it.
    /// </summary>
    public class RoomInfo
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
