/*
 * Loads the Yellow brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Yellow : BrushesBase
{
    public Brushes_Yellow()
    {
        InitializeComponent();
    }
}
