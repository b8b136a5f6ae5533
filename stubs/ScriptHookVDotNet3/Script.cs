/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: the script base
 * class whose Tick the host raises each frame, and INI settings read with ini-parser.
 */
using System;
using System.Globalization;
using System.IO;
using IniParser;
using IniParser.Model;

namespace GTA
{
    public abstract class Script
    {
        protected Script()
        {
            Filename = ScriptHost.LoadingFilename;
        }

        /// <summary>
        /// Full path of the file the script was loaded from.
        /// </summary>
        public string Filename { get; }

        public event EventHandler Tick;
        public event EventHandler Aborted;

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseAborted()
        {
            Aborted?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ScriptSettings
    {
        private readonly IniData _data;

        private ScriptSettings(IniData data)
        {
            _data = data;
        }

        /// <summary>
        /// A missing file gives empty settings.
        /// </summary>
        public static ScriptSettings Load(string filename)
        {
            return new ScriptSettings(File.Exists(filename) ? new FileIniDataParser().ReadFile(filename) : new IniData());
        }

        /// <summary>
        /// A missing section or key, or a value that does not convert to T, gives the default.
        /// </summary>
        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            if (!_data.Sections.ContainsSection(section) || !_data[section].ContainsKey(name))
            {
                return defaultvalue;
            }

            try
            {
                return (T)Convert.ChangeType(_data[section][name].Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultvalue;
            }
        }
    }
}
