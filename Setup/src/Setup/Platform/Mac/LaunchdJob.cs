/*
 * Builds a launchd plist for a service spec, unloads any job already loaded under the same label,
 * saves the file, and bootstraps it into the system domain. The job dictionary holds the host
 * command as ProgramArguments, the working directory and an optional user. It also holds
 * environment variables parsed from the spec's argument string, an optional exit timeout, and
 * RunAtLoad and KeepAlive, both taken from AutoStart.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Xml.Linq;

namespace Setup.Platform.Mac;

/// <summary>
/// The launchd side of <see cref="ServiceRegistrar"/>: a system daemon plist per host, (re)loaded with
/// <c>launchctl bootout</c>/<c>bootstrap</c>. RunAtLoad and KeepAlive follow AutoStart.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class LaunchdJob
{
    public static void Install(ServiceRegistrar.ServiceSpec spec, IProgress<string>? progress)
    {
        var plistPath = LaunchdPaths.PlistPath(spec.Name);
        // Each assignment becomes a key element followed by a string element, the alternating
        // shape a plist dict needs.
        var environment = ParseAssignments(spec.Arguments)
            .SelectMany(pair => new[] { Key(pair.Key), new XElement("string", pair.Value) });
        // The element's name is the value itself, true or false, as plist booleans are written.
        var autoStart = new XElement(spec.AutoStart ? "true" : "false");
        // XElement ignores null content, so the UserName and ExitTimeOut pairs simply disappear
        // when unset; KeepAlive gets its own copy of the same boolean element.
        var job = new XElement("dict",
            Key("Label"), new XElement("string", spec.Name),
            Key("ProgramArguments"), new XElement("array", ServiceRegistrar.HostCommand(spec).Select(part => new XElement("string", part))),
            Key("WorkingDirectory"), new XElement("string", spec.WorkingDirectory),
            string.IsNullOrWhiteSpace(spec.SystemUser) ? null : new object[] { Key("UserName"), new XElement("string", spec.SystemUser) },
            Key("EnvironmentVariables"), new XElement("dict", environment),
            Key("RunAtLoad"), autoStart,
            Key("KeepAlive"), new XElement(autoStart),
            spec.StopTimeoutSeconds is int stop ? new object[] { Key("ExitTimeOut"), new XElement("integer", stop) } : null);
        var document = new XDocument(
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"), job));
        // A job loaded from an earlier install is unloaded first; that fails harmlessly when none is.
        PlatformProcess.Run("launchctl", "bootout", "system/" + spec.Name);
        // Save overwrites any earlier plist at this path.
        document.Save(plistPath);
        // Mode 0644: the owner can read and write, group and others can only read.
        File.SetUnixFileMode(plistPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        // With RunAtLoad true, launchd starts the job as soon as bootstrap loads it.
        PlatformProcess.Check("launchctl", "bootstrap", "system", plistPath);
        progress?.Report($"[svc] launchd job loaded: {spec.Name} ({plistPath}, RunAtLoad={spec.AutoStart})");
    }

    private static XElement Key(string name) => new("key", name);

    /// <summary>Splits <c>"A=1" "B=two words"</c> into its assignments (quotes group, spaces separate).</summary>
    private static IEnumerable<KeyValuePair<string, string>> ParseAssignments(string arguments)
    {
        // Example: A=1 "B=two words" yields the words A=1 and B=two words, hence the pairs (A, 1)
        // and (B, two words).
        var words = new List<string>();
        var word = new StringBuilder();
        var quoted = false;
        // The appended space flushes the last word, so input with no trailing space still yields
        // its final assignment.
        foreach (var c in arguments + " ")
        {
            // A quote toggles grouping and is dropped from the word, so it can also sit mid-word,
            // as in B="two words".
            if (c == '"') quoted = !quoted;
            else if (c == ' ' && !quoted) { if (word.Length > 0) words.Add(word.ToString()); word.Clear(); }
            else word.Append(c);
        }
        // Words with no = or starting with = are dropped; the value is everything after the first
        // =, so C=a=b gives (C, a=b).
        return words.Where(w => w.IndexOf('=') > 0)
            .Select(w => KeyValuePair.Create(w[..w.IndexOf('=')], w[(w.IndexOf('=') + 1)..]));
    }
}
