/*
 * Loads the Red brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Red : BrushesBase
{
    public Brushes_Red()
    {
        InitializeComponent();
    }
}
