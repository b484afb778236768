/*
 * Holds the settings for filling drawing stamps, each with a default: the work mode, the text
 * field values, text heights in millimetres, six empty signature rows, the font, the
 * sheet-numbering directions and a last used scale.
 */
using System.Collections.Generic;

namespace FindFramesPlugin.Models
{
    /// <summary>
    /// Параметры заполнения штампа (значения по умолчанию — как в диалоге параметров штампа)
    /// </summary>
    public class StampParameters
    {
        public StampMode Mode { get; set; } = StampMode.Add;

        /// <summary>
        /// The text fields start as empty strings rather than null, so a stamp that nobody
        /// configured is filled with blanks.
        /// </summary>
        public string Organization { get; set; } = "";
        public string ProjectCode { get; set; } = "";
        public string Object { get; set; } = "";
        public string Kit { get; set; } = "";
        public string Stage { get; set; } = "";
        public string Date { get; set; } = "";

        // Высоты текста, мм (умножаются на масштаб рамки)
        public double OrganizationTextHeight { get; set; } = 2.5;
        public double ProjectCodeTextHeight { get; set; } = 2.5;
        public double ObjectTextHeight { get; set; } = 2.5;
        public double KitTextHeight { get; set; } = 2.5;
        /// <summary>
        /// Stage is the only field with a larger default height: 3.5 against 2.5 for the other
        /// header fields and 1.8 for the signature headers and fields.
        /// </summary>
        public double StageTextHeight { get; set; } = 3.5;
        public double SignatureHeadersTextHeight { get; set; } = 1.8;
        public double SignatureFieldsTextHeight { get; set; } = 1.8;

        // Шесть пар "должность — фамилия" (строки 5-10 штампа)
        public List<SignaturePair> Signatures { get; set; } = new List<SignaturePair>
        {
            new SignaturePair(),
            new SignaturePair(),
            new SignaturePair(),
            new SignaturePair(),
            new SignaturePair(),
            new SignaturePair()
        };

        public string SelectedFont { get; set; } = "ISOCPEUR";

        // Нумерация листов
        public bool EnableNumbering { get; set; } = true;
        public string HorizontalDirection { get; set; } = "LeftToRight";
        public string VerticalDirection { get; set; } = "TopToBottom";
        public string Priority { get; set; } = "Horizontal";

        /// <summary>
        /// This has no initializer, so it stays 0 until something assigns it.
        /// </summary>
        public double LastUsedScale { get; set; }
    }
}
