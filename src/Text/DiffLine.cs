using System.Collections.Generic;

namespace Gardano.Text;

/// <summary>
/// One row of a line-level diff; <see cref="Inline"/> carries the
/// token-level detail for a changed line that has a counterpart.
/// </summary>
public sealed record DiffLine(DiffLineKind Kind, string Text, IReadOnlyList<DiffSegment>? Inline = null);
