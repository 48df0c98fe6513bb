/*
 * Loads the Green brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Green : BrushesBase
{
    public Brushes_Green()
    {
        InitializeComponent();
    }
}
