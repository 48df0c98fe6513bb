/*
 * Loads the Violet brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Violet : BrushesBase
{
    public Brushes_Violet()
    {
        InitializeComponent();
    }
}
