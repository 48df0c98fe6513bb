namespace FENVALIN
{
    /// <summary>
    /// The plan kinds a tag or leader belongs to. Stored by name in the drawing's XML.
    /// </summary>
    public enum LeaderPlanTypes
    {
        Structural = 0,
        Electrical = 1,
        PlumbingMechanical = 2,
        Conditions = 3,
        Elevation = 4,
        Details = 5,
        SideView = 6
    }

    public enum TagSymbolType
    {
        Oval,
        Circle,
        Hexagon,
        Rectangle,
        Square,
        Triangle,
        UserAddedBlock
    }

    /// <summary>
    /// Tag sizes. Ten and Three (also written _1 and _3) are the metric and imperial defaults:
    /// 10 mm, labelled as Quarter in metric, and 3/8. The aliases come after the sizes, so the
    /// stored XML keeps the size names.
    /// </summary>
    public enum TagSizeInches
    {
        Eighth,
        Quarter,
        ThreeEighths,
        Half,
        Ten = Quarter,
        Three = ThreeEighths,
        _1 = Ten,
        _3 = Three
    }

    public enum TagLocation
    {
        Front,
        Back
    }

    /// <summary>
    /// The kind of drawing a product block was inserted from.
    /// </summary>
    public enum DrawingType
    {
        CadFloor,
        CadElevation,
        Cad3D,
        Revit,
        CadSide,
        CadCountertop
    }

    public enum BlockLeaderLinkType
    {
        BlockHandleToLeaders,
        LeaderHandleToBlocks
    }

    /// <summary>
    /// The folders FileUtils keeps a path for.
    /// </summary>
    public enum FoldersForAQDS
    {
        Roaming,
        Local,
        ExecutingAssembly,
        BackupPath,
        BackupOnOpen,
        BackupOnClose,
        DWGsToInsert,
        TagTemplate,
        SymbolsFromInstall,
        PerUserSymbols,
        AttachToProject,
        Logging,
        CuiFolder,
        TempACPublish,
        TempBGPlot
    }

    /// <summary>
    /// Text case applied to a schedule cell.
    /// </summary>
    public enum TextFormatEnum
    {
        None,
        FirstCapital,
        Lowercase,
        TitleCase,
        Uppercase
    }

    /// <summary>
    /// Which cells a schedule style override applies to.
    /// </summary>
    public enum CellOverrideSelectionType
    {
        AnyTextMatch,
        TextByColumn,
        TextByRow,
        TextByCell,
        AnyTextAndAnyIndex
    }

    /// <summary>
    /// How the advanced tagger draws tags and leaders for blocks with utility symbols.
    /// </summary>
    public enum MultiTagTypes
    {
        TagByBlockLineByBlock,
        TagByBlockLineBySymbol,
        TagBySymbol
    }
}
