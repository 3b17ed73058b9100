namespace Gardano.Text;

/// <summary>What a line is in a line-level diff: unchanged, removed or added.</summary>
public enum DiffLineKind
{
    Context,
    Removed,
    Added,
}
