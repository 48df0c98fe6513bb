/*
 * Loads the DarkOrange brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_DarkOrange : BrushesBase
{
    public Brushes_DarkOrange()
    {
        InitializeComponent();
    }
}
