namespace Gardano.Text;

/// <summary>What a run of tokens is in a diff: kept, removed from the original, or added.</summary>
public enum DiffKind
{
    Equal,
    Deleted,
    Inserted,
}
