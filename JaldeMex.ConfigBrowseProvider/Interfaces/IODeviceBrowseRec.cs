namespace JaldeMex.ConfigBrowseProvider.Interfaces
{
    /// <summary>The I/O device record that the data source browse actions read and fill in (field names as in the table).</summary>
    public class IODeviceBrowseRec
    {
        public string PROJECT { get; set; }

        public string SERVER { get; set; }

        public string NAME { get; set; }

        public string DRIVERID { get; set; }

        public string PROTOCOL { get; set; }

        public string ADDRESS { get; set; }

        public string LINKED { get; set; }

        public string LIVEUPDATE { get; set; }

        public string EXTERNDB { get; set; }

        public string CONNSTRING { get; set; }

        public string TAGGEN { get; set; }

        public string TAGGENTEMP { get; set; }
    }
}
