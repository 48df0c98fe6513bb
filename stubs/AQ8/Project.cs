// The AQ8 stand-in (see Program.cs): the one project it holds, read from and saved to a JSON file.
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Cad;

namespace AQ8;

/// <summary>
/// A line item as AQ8 keeps it: its status and its product.
/// </summary>
public class ProjectLineItem : LineItemStatusDetails
{
    public string Manufacturer { get; set; }
    public string Model { get; set; }
    public string Spec { get; set; }

    public AddDrawingRequest ToRequest() => new()
    {
        ProjectId = ProjectId, LineItemId = LineItemId, SubLineItemId = SubLineItemId, LineItemNumber = LineItemNumber,
        IsAccessory = IsAccessory, ProdPkey = ProdPkey, Manufacturer = Manufacturer, Model = Model, Spec = Spec
    };

    public LineItemFullDetails ToFullDetails() => new()
    {
        ProjectId = ProjectId, LineItemId = LineItemId, SubLineItemId = SubLineItemId, LineItemNumber = LineItemNumber,
        IsAccessory = IsAccessory, ProdPkey = ProdPkey, Category = Category, Manufacturer = Manufacturer, Model = Model, Spec = Spec
    };
}

/// <summary>
/// A product drawing file; DrawingType is AddDrawingRequest.ConvertedDrawingType (0 plan, 1 elevation, 7 side view).
/// </summary>
public class ProductDrawing
{
    public Guid SubLineItem { get; set; }
    public int DrawingType { get; set; }
    public string FilePath { get; set; }
}

public class Project
{
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; }
    public Guid SessionId { get; set; }
    public bool DetailsIncludeStatus { get; set; }
    public List<ProjectLineItem> LineItems { get; set; } = new();
    public List<LineItemUtils> Utilities { get; set; } = new();
    public List<UtilityScheduleRequestData> Schedules { get; set; } = new();
    /// <summary>
    /// The drawing details the plug-in last sent, per drawing file.
    /// </summary>
    public List<DrawingDetails> Drawings { get; set; } = new();
    public List<ProjectDrawingInfo> AttachedDrawings { get; set; } = new();
    /// <summary>
    /// The 3D drawing files AQ8 holds, per sub line item.
    /// </summary>
    public List<SubLineItem3dDrawing> Drawings3d { get; set; } = new();
    /// <summary>
    /// The product drawing files AQ8 sends with ADD_DRAWING, per sub line item and drawing type.
    /// </summary>
    public List<ProductDrawing> ProductDrawings { get; set; } = new();

    static readonly JsonSerializerOptions FileOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static Project Load(string path) => JsonSerializer.Deserialize<Project>(File.ReadAllText(path), FileOptions);

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, FileOptions));

    public bool Is(Guid projectId) => projectId == ProjectId;

    public ProjectLineItem Find(Guid subLineItemId) => LineItems.FirstOrDefault(l => l.SubLineItemId == subLineItemId);

    /// <summary>
    /// Adds a line item of its own under new ids, active.
    /// </summary>
    public ProjectLineItem Add(string lineItemNumber, int quantity, bool isSpare, string category)
    {
        var item = new ProjectLineItem
        {
            ProjectId = ProjectId, LineItemId = Guid.NewGuid(), SubLineItemId = Guid.NewGuid(), LineItemNumber = lineItemNumber,
            Quantity = quantity, IsSpare = isSpare, Category = category, Status = "Active"
        };
        LineItems.Add(item);
        return item;
    }

    /// <summary>
    /// Takes the plug-in's values of a line item; one the project lacks is added.
    /// </summary>
    public void Update(LineItemDetails details)
    {
        var item = Find(details.SubLineItemId);
        if (item == null)
        {
            item = new ProjectLineItem { SubLineItemId = details.SubLineItemId, Status = "Active" };
            LineItems.Add(item);
        }
        item.ProjectId = details.ProjectId ?? ProjectId;
        item.LineItemId = details.LineItemId;
        item.LineItemNumber = details.LineItemNumber;
        item.Quantity = details.Quantity;
        item.IsSpare = details.IsSpare;
        item.IsAccessory = details.IsAccessory;
        item.ProdPkey = details.ProdPkey;
        item.Category = details.Category;
    }

    /// <summary>
    /// The id names a line item (all its rows go) or one sub line item.
    /// </summary>
    public int Remove(Guid id) => LineItems.RemoveAll(l => l.LineItemId == id || l.SubLineItemId == id);

    /// <summary>
    /// A copy of the line item under new ids, added to the project.
    /// </summary>
    public ProjectLineItem Copy(LineItemDetails details)
    {
        var source = Find(details.SubLineItemId);
        var copy = Add(details.LineItemNumber, details.Quantity, details.IsSpare, details.Category);
        copy.IsAccessory = details.IsAccessory;
        copy.ProdPkey = details.ProdPkey;
        copy.Manufacturer = source?.Manufacturer;
        copy.Model = source?.Model;
        copy.Spec = source?.Spec;
        return copy;
    }

    /// <summary>
    /// The details sent replace those held for the same drawing files.
    /// </summary>
    public void SetDrawings(List<DrawingDetails> details)
    {
        var files = details.Select(d => d.DrawingFileName).ToHashSet();
        Drawings.RemoveAll(d => files.Contains(d.DrawingFileName));
        Drawings.AddRange(details);
    }

    /// <summary>
    /// Line items that no drawing detail names.
    /// </summary>
    public IEnumerable<ProjectLineItem> MissingFromDrawings() =>
        LineItems.Where(l => !l.IsSpare && !Drawings.Any(d => d.SubLineItemId == l.SubLineItemId));
}
