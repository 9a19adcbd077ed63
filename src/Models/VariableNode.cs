/*
 * Tree node for named variables, with a value, a leaf flag and child nodes.
 */
namespace TracerWPF.Models;

public class VariableNode
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string Value { get; set; } = "";
    public bool IsLeaf { get; set; }
    public List<VariableNode> Children { get; set; } = new();
}
