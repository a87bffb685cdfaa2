/*
 * Plain container of five settable values: a width and four strings, with no behaviour.
 */
namespace ECCollectorWin
{
    public class DataPackage
    {
        public int Width { get; set; }
        public string Header { get; set; }
        public string Data { get; set; }
        public string TimeStamp { get; set; }
        public string Result { get; set; }
    }
}
