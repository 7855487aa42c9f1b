using System.Collections.ObjectModel;

namespace QUAVOTEC.Models
{
    /// <summary>
    /// One live reading. double.MaxValue in Value, Rc or Rp means over range.
    /// </summary>
    public class TestDataModel
    {
        public string Unit { get; set; }
        // Decimals of Value; -1 from the older panel, whose value is shown as sent.
        public int Dots { get; set; }
        public double Value { get; set; }
        public double Rc { get; set; }
        public double Rp { get; set; }
        public double Distance { get; set; }
        // Warning texts.
        public ObservableCollection<string> Options { get; set; }
        // Unit code.
        public int Type { get; set; }
        public string Gear { get; set; }

        public string ValueText => Value == double.MaxValue ? "OL" : Dots >= 0 ? Value.ToString($"F{Dots}") : Value.ToString();
        public string RcText => Rc == double.MaxValue ? "OL" : Rc.ToString();
        public string RpText => Rp == double.MaxValue ? "OL" : Rp.ToString();
    }
}
