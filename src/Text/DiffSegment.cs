namespace Gardano.Text;

/// <summary>One run of tokens sharing the same diff kind.</summary>
public readonly record struct DiffSegment(DiffKind Kind, string Text);
