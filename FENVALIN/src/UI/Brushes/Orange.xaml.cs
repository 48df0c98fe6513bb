/*
 * Loads the Orange brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Orange : BrushesBase
{
    public Brushes_Orange()
    {
        InitializeComponent();
    }
}
