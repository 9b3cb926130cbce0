/*
 * Tree view node type that adds a source identifier and a source name.
 */
namespace RENLAREL.Models.Visualization;

public class VisualizationTreeViewNode : KendoTreeViewNode<VisualizationTreeViewNode>
{
    public string? SourceId { get; set; }

    public string SourceName { get; set; }

    public VisualizationTreeViewNode()
    {
    }
}
