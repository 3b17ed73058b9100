using System.IO;
using System.Reflection;

namespace Gardano.Text;

/// <summary>
/// Release notes for the build this binary was compiled from, read from the
/// embedded <c>Gardano.Build.ReleaseNotes.md</c> resource. Null when the
/// resource is absent, so callers can fall back to their own text.
/// </summary>
public static class ReleaseNotes
{
    private const string ResourceName = "Gardano.Build.ReleaseNotes.md";

    public static string? Embedded
    {
        get
        {
            using Stream? stream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            // Returns null rather than throwing, so a build without the embedded notes still runs
            // and the caller shows its own text.
            if (stream is null)
            {
                return null;
            }

            using StreamReader reader = new StreamReader(stream);

            // Read fresh on every access; the property caches nothing, so each call reopens the
            // resource stream.
            return reader.ReadToEnd();
        }
    }
}
