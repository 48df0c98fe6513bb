/*
 * Loads the Pink brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Pink : BrushesBase
{
    public Brushes_Pink()
    {
        InitializeComponent();
    }
}
