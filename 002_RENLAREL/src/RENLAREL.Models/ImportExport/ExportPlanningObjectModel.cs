namespace RENLAREL.Models.ImportExport;

/// <summary>
/// A planning object to export and the parameters of its export procedure.
/// </summary>
public class ExportPlanningObjectModel
{
    public PlanningObjectTypes PlanningObjectType { get; set; }
    public object ExportPlanningObjectParameters { get; set; }
}
