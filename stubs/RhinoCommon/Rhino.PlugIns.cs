// Stand-in for the Rhino.PlugIns namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino;

namespace Rhino.PlugIns
{
    public abstract partial class PlugIn
    {
        /// <summary>Reads the settings the last run saved.</summary>
        protected PlugIn() { Settings = PersistentSettings.Load(SettingsFile); }

        public PersistentSettings Settings { get; }

        /// <summary>Stand-in only: writes the settings for the next run (the host calls it on exit).</summary>
        public void SaveSettings() => Settings.Save(SettingsFile);

        string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "McNeel", "Rhinoceros", "9.0", "Plug-ins", GetType().Name, "settings.xml");
    }
}
