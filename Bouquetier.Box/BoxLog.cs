using System.Diagnostics;
using System.Globalization;

namespace Bouquetier.Box
{
    /// <summary>
    /// Das Protokoll: Zeit, Kennzeichen, Kanal und Meldung je Zeile, mit
    /// einer Überschrift für jeden Tag. Wird die Datei größer als
    /// <see cref="MaxSize"/>, wandert sie nach <c>*.1.log</c>.
    /// </summary>
    public sealed class BoxLog
    {
        public enum Level
        {
            Info,
            Ok,
            Error,
            Start
        }

        /// <summary>
        /// Das gemeinsame Protokoll unter dem Datenordner.
        /// </summary>
        public static BoxLog Shared { get; set; } =
        new(Path.Combine(AppPaths.DataRoot, "Logs", "Box.log"));

        private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
        private readonly object _lock = new();

        public BoxLog(string file)
        {
            FilePath = file;
            // In bytes; the check runs before each append, so the file can exceed this by one
            // entry.
            MaxSize  = 2_000_000;
            Now      = () => DateTime.Now;
        }

        public string       FilePath {get;}
        public long         MaxSize  {get; init;}
        public Func<DateTime> Now    {get; init;}

        /// <summary>
        /// Wird nach jedem Eintrag und nach dem Leeren ausgelöst.
        /// </summary>
        public event Action? Changed;

        /// <summary>
        /// Schreibt einen Eintrag. Fehler beim Schreiben werden übergangen.
        /// </summary>
        public void Write(Level level, string channel, string message)
        {
            var now = Now();
            // This text is both the heading and the key compared with what LastDayInFile extracts,
            // so both must use the same format.
            var day = now.ToString("dddd, dd.MM.yyyy", German);
            // Every mark is three characters so the columns line up; OnlyErrors depends on "ERR"
            // framed by two spaces.
            var mark = level switch
            {
                Level.Ok => "OK ",
                Level.Error => "ERR",
                Level.Start => ">>>",
                _ => "   "
            };
            // Der Kanal steht immer mit genau neun Zeichen.
            var line = $"{now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}  {mark}  {channel.PadRight(9).Substring(0, 9)}  {message}\n";

            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    // Rotating first clears _lastDay, so the fresh file begins with a day heading.
                    RotateIfNeeded();
                    // The file is consulted once per instance; afterwards _lastDay alone tracks
                    // the day.
                    if (!_lastDayRead)
                    {
                        _lastDay = LastDayInFile();
                        _lastDayRead = true;
                    }
                    // A heading is written on a new day or when the last one is unknown, preceded
                    // by an empty line.
                    var content = (_lastDay == day ? "" : "\n――― " + day + " ―――\n") + line;
                    _lastDay = day;
                    File.AppendAllText(FilePath, content, System.Text.Encoding.UTF8);
                }
            }
            catch (IOException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            // Raised after the lock is released, and only when the write succeeded.
            Changed?.Invoke();
        }

        public void Info(string channel, string message)  => Write(Level.Info, channel, message);
        public void Ok(string channel, string message)    => Write(Level.Ok, channel, message);
        public void Error(string channel, string message) => Write(Level.Error, channel, message);
        public void Start(string channel, string message) => Write(Level.Start, channel, message);

        /// <summary>Die verstrichene Zeit in Sekunden mit zwei Nachkommastellen.</summary>
        public static string Seconds(Stopwatch watch) =>
        watch.Elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " s";

        /// <remarks>Eine frühere <c>*.1.log</c> wird dabei ersetzt.</remarks>
        private void RotateIfNeeded()
        {
            var file = new FileInfo(FilePath);
            if (!file.Exists || file.Length <= MaxSize) return;
            var older = Path.Combine(
                file.DirectoryName!,
                Path.GetFileNameWithoutExtension(FilePath) + ".1.log");
            File.Delete(older);
            File.Move(FilePath, older);
            _lastDay = null;
        }

        /// <summary>
        /// Die letzte Tagesüberschrift aus der Datei selber, nicht aus dem
        /// Speicher: sonst stünde nach einem Neustart dieselbe Überschrift
        /// ein zweites Mal in der Datei.
        /// </summary>
        private string? LastDayInFile()
        {
            // If no heading lies within the last 200 000 bytes, null is returned and the next
            // entry writes a heading again.
            var tail = ReadTail(200_000);
            var mark = tail.LastIndexOf("――― ", StringComparison.Ordinal);
            if (mark < 0) return null;
            // Skips the four characters of "――― ".
            mark += 4;
            var end = tail.IndexOf(" ―――", mark, StringComparison.Ordinal);
            return end < 0 ? null : tail[mark..end];
        }

        private string? _lastDay;
        private bool _lastDayRead;

        private string ReadTail(int maxBytes)
        {
            if (!File.Exists(FilePath)) return "";
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var start = Math.Max(0, stream.Length - maxBytes);
            stream.Seek(start, SeekOrigin.Begin);
            var bytes = new byte[stream.Length - start];
            stream.ReadExactly(bytes);
            var text = System.Text.Encoding.UTF8.GetString(bytes);
            // Reading from mid-file drops the first partial line. Example: with 500 000 bytes and
            // maxBytes 200 000, reading starts at byte 300 000.
            return start > 0 ? text[(text.IndexOf('\n') + 1)..] : text;
        }

        /// <summary>Das Ende der Datei als Text; leer, wenn sie sich nicht lesen lässt.</summary>
        public string Tail(int maxBytes = 400_000)
        {
            try
            {
                lock (_lock) { return ReadTail(maxBytes); }
            }
            catch (IOException)
            {
                return "";
            }
        }

        /// <summary>Leert die Datei.</summary>
        public void Clear()
        {
            try
            {
                lock (_lock)
                {
                    if (File.Exists(FilePath)) File.WriteAllText(FilePath, "");
                    _lastDay = null;
                    // Marked as read with no day, so the next entry starts with a heading without
                    // rereading the emptied file.
                    _lastDayRead = true;
                }
            }
            catch (IOException)
            {
                return;
            }
            Changed?.Invoke();
        }

        /// <summary>Nur die Fehlerzeilen.</summary>
        public static string OnlyErrors(string text) =>
        string.Join("\n", text.Split('\n').Where(l => l.Contains("  ERR  ", StringComparison.Ordinal)));
    }
}
