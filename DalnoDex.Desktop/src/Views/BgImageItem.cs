namespace DalnoDex.Desktop.Views
{
    public class BgImageItem
    {
        /// <summary>
        /// Starts null despite the non-nullable type, so set it before reading.
        /// </summary>
        public string Path { get; set; } = null!;
        public int X { get; set; }
        public int Y { get; set; }
    }
}
