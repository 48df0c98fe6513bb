/*
 * Loads the Purple brush set's XAML markup when constructed, through InitializeComponent.
 */
using System.Windows;

namespace FENVALIN.UI.Brushes;

public partial class Brushes_Purple : BrushesBase
{
    public Brushes_Purple()
    {
        InitializeComponent();
    }
}
