/*
 * Loads the Blue brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Blue : BrushesBase
{
    public Brushes_Blue()
    {
        InitializeComponent();
    }
}
