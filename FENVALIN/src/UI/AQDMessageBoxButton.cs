using System.Windows.Media;

namespace FENVALIN.UI
{
    /// <summary>
    /// A button of an AQDMessageBox: a caption, or a URL shown as a "More details" link. Show
    /// returns the instance that was clicked, so callers compare by reference.
    /// </summary>
    public class AQDMessageBoxButton
    {
        public object Content { get; }

        public bool IsHyperlink { get; }

        public AlignmentX Alignment { get; set; } = AlignmentX.Right;

        public double MinWidth { get; set; } = 75;

        public object Tag { get; set; }

        public AQDMessageBoxButton(object content, bool isHyperlink = false)
        {
            Content = content;
            IsHyperlink = isHyperlink;
        }
    }
}
