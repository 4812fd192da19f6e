/*
 * Holds the last-entered material, scrap, rate, quantity and sheet settings as nullable text
 * values.
 */
namespace LaserQuotingApp
{
    /// <summary>
    /// Numeric settings stay raw strings here, so nothing is parsed or validated.
    /// </summary>
    public class LastMatrixSnapshot
    {
        public string? MaterialName { get; set; }
        public string? ScrapName { get; set; }
        public string? RateName { get; set; }
        public string? ProcessMaterialName { get; set; }
        public string? TargetQtyText { get; set; }
        public string? BoardLengthText { get; set; }
        public string? BoardWidthText { get; set; }
        public string? ThicknessText { get; set; }
        public string? PartSpacingText { get; set; }
        public string? MarginText { get; set; }
    }
}
