using System.Text.Json.Serialization;

namespace Bouquetier.Box
{
    /// <summary>
    /// Ein Satz Zugangsdaten zu einer Box. Reines Modell ohne Netzwerk.
    /// </summary>
    public sealed record BoxProfile
    {
        /// <summary>
        /// A loaded profile keeps its stored Id; only a new record draws a fresh Guid.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();

        /// <summary>Freier Name, den der Anwender sieht. Leer, wenn er keinen vergibt.</summary>
        public string Name { get; init; } = "";

        /// <summary>
        /// Kept as typed; the derived names trim it, and the folder and account names also
        /// lowercase it.
        /// </summary>
        public string Host { get; init; } = "";
        public int FtpPort { get; init; } = 21;
        public int HttpPort { get; init; } = 80;
        public string User { get; init; } = "root";

        /// <summary>
        /// Pfad auf der Box, so wie der Anwender ihn eingibt. Die bereinigte
        /// Form liefert <see cref="NormalizedDirectory"/>.
        /// </summary>
        public string Directory { get; init; } = "/etc/enigma2/";

        public int TelnetPort { get; init; } = 23;
        public int SshPort { get; init; } = 22;

        /// <summary>
        /// Befehle über SSH statt Telnet senden.
        /// </summary>
        public bool CommandViaSsh { get; init; }

        /// <summary>
        /// Eigener Befehl für die Box. Leer, wenn keiner vergeben ist.
        /// </summary>
        public string CustomCommand { get; init; } = "";

        /// <summary>
        /// Ordner der Picons auf der Box. Leer, wenn keiner vergeben ist.
        /// </summary>
        public string PiconDirectory { get; init; } = "";

        /// <summary>
        /// Die Box nach dem Hochladen neu starten. Standardmäßig aus.
        /// </summary>
        public bool RestartAfterUpload { get; init; }

        /// <summary>
        /// Kurzform für die Oberfläche: der gegebene Name, sonst die Adresse.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Host.Trim() : Name.Trim();

        /// <summary>
        /// Der Pfad auf der Box, immer mit „/" vorn und hinten, egal ob der
        /// Anwender die Schrägstriche mitgetippt hat.
        /// </summary>
        [JsonIgnore]
        public string NormalizedDirectory
        {
            get
            {
                // Example: "etc/enigma2" becomes "/etc/enigma2/"; an empty or blank entry becomes
                // "/".
                var d = Directory.Trim();
                if (!d.StartsWith('/')) d = "/" + d;
                if (!d.EndsWith('/')) d += "/";
                return d;
            }
        }

        /// <summary>
        /// Der Name des lokalen Ordners der Box, aus der Adresse gebildet.
        /// Zeichen, die in Dateinamen nicht erlaubt sind, werden zu „_".
        /// Der frei gewählte Name ist Kennzeichnung, nicht Adresse, und
        /// zählt hier nicht.
        /// </summary>
        [JsonIgnore]
        public string FolderName
        {
            get
            {
                // Lowercased so "Box.local" and "box.local" map to the same folder; profiles with
                // the same host share their folders.
                var raw = Host.Trim().ToLowerInvariant();
                // The extra characters are listed because the platform set differs; this way
                // "box:8080" gives "box_8080" everywhere.
                var invalid = Path.GetInvalidFileNameChars()
                    .Concat(new[] { ':', '/', '\\' })
                    .ToHashSet();
                var safe = new string(raw.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
                // A blank host yields "ohne-adresse", so all profiles without a host share one
                // folder.
                return safe.Length > 0 ? safe : "ohne-adresse";
            }
        }

        /// <summary>
        /// Das Konto, unter dem das Passwort abgelegt wird: Benutzer und
        /// Adresse. Der Name zählt nicht.
        /// </summary>
        [JsonIgnore]
        public string CredentialAccount => $"{User.Trim()}@{Host.Trim().ToLowerInvariant()}";
    }
}
