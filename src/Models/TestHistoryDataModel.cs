namespace QUAVOTEC.Models
{
    /// <summary>
    /// One stored record, as shown in the table and exported.
    /// </summary>
    public class TestHistoryDataModel
    {
        public string No { get; set; }
        public string R { get; set; }
        public string Sr { get; set; }
        public string Distance { get; set; }
        public string Rc { get; set; }
        public string Rp { get; set; }
        public string I { get; set; }
        public string V { get; set; }
        public string Gear { get; set; }
    }
}
