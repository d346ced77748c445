/*
 * Keeps one child node per war objective from WarClient, keyed by objective id. Refresh runs once
 * in _Ready and on every ObjectivesChanged event: it creates nodes for new ids, updates known
 * ones, frees those missing from the payload (all of them when it is null), and sets each target
 * on the ground. _Process then eases every node toward its target.
 */
using System.Collections.Generic;
using Godot;
using Obverio.Shared;

/// <summary>
/// Zeigt die Kriegsziele aus WarClient am Boden und führt ihre Knoten sanft zur gemeldeten Stelle.
/// </summary>
public partial class WarObjectiveLayer : Node3D
{
    private readonly Dictionary<int, WarObjectiveNode> _nodes = new();

    public override void _Ready()
    {
        WarClient.ObjectivesChanged += Refresh;
        Refresh();
    }

    public override void _ExitTree()
    {
        // Unsubscribing keeps the event from calling Refresh on a node that has left the tree.
        WarClient.ObjectivesChanged -= Refresh;
    }

    private void Refresh()
    {
        var payload = WarClient.Objectives;
        var seen = new HashSet<int>();
        if (payload != null)
        {
            foreach (var objective in payload.Items)
            {
                seen.Add(objective.Id);
                if (!_nodes.TryGetValue(objective.Id, out var node))
                {
                    node = WarObjectiveNode.Create(objective);
                    _nodes[objective.Id] = node;
                    AddChild(node);
                    // A new node starts at its target, so it appears in place instead of sliding
                    // in.
                    node.Position = Ground(objective.X, objective.Z);
                }
                else
                {
                    node.Apply(objective);
                }
                node.TargetPosition = Ground(objective.X, objective.Z);
            }
        }
        // Iterates a copy of the keys because removing from the dictionary while enumerating it
        // throws.
        foreach (var id in new List<int>(_nodes.Keys))
        {
            if (!seen.Contains(id))
            {
                _nodes[id].QueueFree();
                _nodes.Remove(id);
            }
        }
    }

    private static Vector3 Ground(float x, float z)
    {
        return new Vector3(x, GuildArenaSite.Height(GameSession.MapLevel, x, z), z);
    }

    public override void _Process(double delta)
    {
        // Moves this fraction of the remaining distance per frame, for example 0.1 at 60 fps; the
        // clamp makes a long frame snap to the target instead of overshooting.
        float step = Mathf.Clamp((float)delta * 6f, 0f, 1f);
        foreach (var node in _nodes.Values)
        {
            node.Position = node.Position.Lerp(node.TargetPosition, step);
        }
    }
}
