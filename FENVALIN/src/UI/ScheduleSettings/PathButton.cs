using System.Windows.Controls;
using System.Windows.Media;

namespace FENVALIN.UI.ScheduleSettings
{
    /// <summary>
    /// A small button drawn with a PathIcon. The display settings editor uses it to delete a colour,
    /// so it shows a cross.
    /// </summary>
    public class PathButton : Button
    {
        public PathButton()
        {
            Content = new PathIcon
            {
                Content = Geometry.Parse("M0,0 L10,10 M10,0 L0,10"),
                SetFill = false,
                SetStroke = true,
                StrokeThickness = 1.5,
                Width = 10,
                Height = 10
            };
        }
    }
}
