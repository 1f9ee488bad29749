using System.Drawing;
using System.Reflection;
using Rhino;
using UVPaint.Commands;
using Xunit;

// The host's command line, views and mouse are one per process, as in Rhino.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UVPaint.Tests;

/// <summary>
/// The example as a user starts it: its scene in a folder of its own (the plug-in's settings and
/// alpha library there too), the plug-in and UVPaint created as Rhino creates them, and lines
/// typed at the command line.
/// </summary>
public sealed class ExampleRun : IDisposable
{
    /// <summary>
    /// One command for the whole process, as Rhino has; Start resets its static state between runs.
    /// </summary>
    static readonly UVPaintCommand Command = new();
    /// <summary>
    /// Kept so Dispose can put it back for the next test.
    /// </summary>
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// A new folder per run, so no run sees another's files.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "uvpaint-" + Guid.NewGuid().ToString("N"));
    public readonly RhinoDoc Doc;
    public UVPaintPlugin Plugin { get; private set; }

    public ExampleRun()
    {
        // The settings and the alpha library go under the run's folder, and go away with it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        Doc = Example.Program.CreateScene(Folder);
        Start();
    }

    /// <summary>Creates the plug-in, and gives the command the state a new process would, read from the settings.</summary>
    void Start()
    {
        Plugin = new UVPaintPlugin();
        // Fields the static constructor does not assign would otherwise keep the last test's values.
        foreach (var field in typeof(UVPaintCommand).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => !f.IsLiteral))
            field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
        // Runs the static constructor again to give the initial values.
        typeof(UVPaintCommand).TypeInitializer.Invoke(null, null);
        // The panels' preferences too, which the command reads from the settings when it starts.
        typeof(UVPaint.UI.WidgetDraw).TypeInitializer.Invoke(null, null);
    }

    /// <summary>Types the lines, one after another, and returns what the command line printed.</summary>
    public string Type(params string[] lines)
    {
        var output = new StringWriter();
        // A newline after the last line, so it is entered too.
        RhinoApp.RunCommandLine(Doc, new StringReader(string.Join("\n", lines) + "\n"), output, Command);
        return output.ToString();
    }

    /// <summary>Ends the run as the host does, saving the settings, and starts the plug-in again.</summary>
    public void Restart()
    {
        // Saved before the new plug-in is made, so it reads them back.
        Plugin.SaveSettings();
        Start();
    }

    /// <summary>A picture the run wrote into its folder, read into memory.</summary>
    public Bitmap Picture(string file)
    {
        // Image.FromFile keeps the file open while the image lives; the Bitmap copy lets it close
        // and the folder be deleted.
        using var image = Image.FromFile(Path.Combine(Folder, file));
        return new Bitmap(image);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Directory.Delete(Folder, true);
    }
}
