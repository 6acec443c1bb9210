/*
 * Keeps the saved box profiles and the id of the active one as indented JSON in a single file.
 * Load returns an empty Data when the file is missing, when it deserializes to null, or when it
 * holds invalid JSON; other read errors are passed on to the caller. Save writes a sibling .tmp
 * file first and then moves it over the target, so a failed write leaves the previous file
 * untouched.
 */
using System.Text.Json;

namespace Bouquetier.Box
{
    /// <summary>
    /// Die gespeicherten Boxen und die zuletzt benutzte Box. Das Passwort
    /// liegt nicht hier.
    ///
    /// Die Datei liegt im Datenordner des Anwenders.
    /// </summary>
    public sealed class ProfileStore
    {
        private readonly string _file;

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        public ProfileStore(string file)
        {
            _file = file;
        }

        /// <summary>
        /// Each access builds a new store and reads AppPaths.DataRoot at that moment, so a changed
        /// DataRoot applies to stores created afterwards.
        /// </summary>
        public static ProfileStore Default => new(Path.Combine(AppPaths.DataRoot, "profiles.json"));

        public sealed class Data
        {
            public List<BoxProfile> Profiles { get; set; } = new();
            public Guid? Active { get; set; }
        }

        public Data Load()
        {
            try
            {
                if (File.Exists(_file))
                {
                    var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(_file), Json);
                    if (d is not null) return d;
                }
            }
            catch (JsonException)
            {
                // zerstörte Datei wie keine behandeln
            }
            return new Data();
        }

        public void Save(Data data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
            File.Move(tmp, _file, overwrite: true);
        }
    }
}
