namespace Gardano.Tools;

/// <summary>How a schedule repeats; None and Once both mean a single occurrence.</summary>
internal enum RepeatKind
{
    None,
    Once,
    Daily,
    Weekly,
    Monthly,
    Yearly,
}
