/*
 * Attaches a word-wrapped tooltip that opens at the mouse pointer to a WPF element, with its
 * timing set on that element through ToolTipService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ViewRanger.UI
{
    /// <summary>
    /// Wrapped help tooltips for the V — Range editor, shown at the mouse with a short delay and
    /// kept open for a minute.
    /// </summary>
    internal static class HelpToolTips
    {
        /// <summary>
        /// Caps the line length so long help text wraps instead of stretching the tooltip across
        /// the screen.
        /// </summary>
        private const double MaxTipWidth = 380;
        private const int InitialShowDelayMs = 450;
        private const int ShowDurationMs = 60000;
        private const int BetweenShowDelayMs = 100;

        public static void Set(FrameworkElement element, string text)
        {
            if (element == null)
                return;

            // Blank or whitespace-only text removes any tooltip already set, so calling Set again
            // with empty text clears the help.
            if (string.IsNullOrWhiteSpace(text))
            {
                element.ToolTip = null;
                return;
            }

            // Trim drops surrounding whitespace so only the padding frames the text.
            TextBlock body = new TextBlock
            {
                Text = text.Trim(),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = MaxTipWidth,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
            };

            ToolTip tip = new ToolTip
            {
                Content = body,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
                Padding = new Thickness(10, 8, 10, 8),
            };

            // These timings apply per element: 450 ms before the first show, 60 s visible, and a
            // 100 ms window in which moving to another tooltip opens it without the initial delay.
            ToolTipService.SetInitialShowDelay(element, InitialShowDelayMs);
            ToolTipService.SetShowDuration(element, ShowDurationMs);
            ToolTipService.SetBetweenShowDelay(element, BetweenShowDelayMs);
            ToolTipService.SetToolTip(element, tip);
        }
    }
}
