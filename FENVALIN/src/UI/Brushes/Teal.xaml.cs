/*
 * Loads the Teal brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Teal : BrushesBase
{
    public Brushes_Teal()
    {
        InitializeComponent();
    }
}
