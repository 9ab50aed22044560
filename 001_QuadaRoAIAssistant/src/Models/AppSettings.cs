/*
 * Holds the window's position, size and appearance settings with their defaults, the FontSizes
 * point values stored in FontSize, and small data types for FAQ entries and a JSON reply.
 */
namespace QuadaRo.AIAssistant.Models
{
    public enum FontSizes
    {
        Small = 10,
        Medium = 12,
        Large = 14,
    }

    internal class AppSettings
    {
        public double Top { get; set; } = 100;
        public double Left { get; set; } = 100;
        public double Width { get; set; } = 500;
        public double Height { get; set; } = 600;
        public bool IsTopmost { get; set; } = true;
        public bool IsDisclaimerAccepted { get; set; }

        public bool IsFaqExpanded { get; set; } = true;
        public string BackgroundColor { get; set; } = "#FF32333D";
        public string ForegroundColor { get; set; } = "#FFFFFF";
        public string IdentifierColor { get; set; } = "#FF00BFFF";
        public string AIAssistBackColor { get; set; } = "#FF50545C";
        public int FontSize { get; set; } = (int)FontSizes.Medium;

        public AppSettings() { }

        /// <summary>
        /// Places the window to the left of the given point, using the default Width of 500, and 50
        /// below it. Left 900 and top 200 give Left 400 and Top 250; if either is null, both become
        /// 100, giving Left -400 and Top 150.
        /// </summary>
        public AppSettings(double? left, double? top)
        {
            if (left is null || top is null)
            {
                left = 100;
                top = 100;
            }

            Left = (double)left - Width;
            Top = (double)top + 50;
        }
    }

    public class FAQHolder
    {
        public string? Question { get; set; }
    }

    public class JsonResponse
    {
        public string? message { get; set; }
        public string? session_id { get; set; }
        public string? message_id { get; set; }
    }
}
