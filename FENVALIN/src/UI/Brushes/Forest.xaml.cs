/*
 * Loads the Forest brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Forest : BrushesBase
{
    public Brushes_Forest()
    {
        InitializeComponent();
    }
}
