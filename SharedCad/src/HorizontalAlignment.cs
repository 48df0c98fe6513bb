namespace Shared.Cad
{
    /// <summary>
    /// Left, Center, Right in the order of AutoCAD's cell alignments within a row.
    /// </summary>
    public enum HorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}
