namespace FindFramesPlugin.Models
{
    /// <summary>
    /// Строка подписи штампа: должность и фамилия
    /// </summary>
    public class SignaturePair
    {
        public string Position { get; set; } = "";
        public string Name { get; set; } = "";

        public bool IsEmpty
        {
            get { return string.IsNullOrWhiteSpace(Position) && string.IsNullOrWhiteSpace(Name); }
        }
    }
}
