namespace QUAVOTEC.Models
{
    /// <summary>
    /// A port error: a string-table key and the arguments that fill its placeholders.
    /// </summary>
    public class ErrorData
    {
        public string Key { get; set; }
        public object[] Args { get; set; }
    }
}
