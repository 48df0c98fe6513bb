/*
 * Loads the Maroon brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Maroon : BrushesBase
{
    public Brushes_Maroon()
    {
        InitializeComponent();
    }
}
