/*
 * Loads the Gray brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Gray : BrushesBase
{
    public Brushes_Gray()
    {
        InitializeComponent();
    }
}
