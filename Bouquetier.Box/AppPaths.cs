namespace Bouquetier.Box
{
    /// <summary>
    /// Die Ordneraufteilung von Bouquetier.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Der Betriebssystem-Ordner für Programmdaten des Anwenders, nicht
        /// das Programmverzeichnis.
        /// </summary>
        public static string DataRoot { get; set; } =
        Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        OperatingSystem.IsWindows() ? "Bouquetier" : "Bouquetier-Windows");

        /// <summary>
        /// Der Ordner einer Box: die lokale Kopie der Box-Dateien, benannt
        /// nach <see cref="BoxProfile.FolderName"/>.
        /// </summary>
        public static string BoxCopy(BoxProfile p) =>
        Path.Combine(DataRoot, "Boxen", p.FolderName);

        /// <summary>
        /// Die Sicherungen einer Box.
        /// </summary>
        public static string Backups(BoxProfile p) =>
        Path.Combine(DataRoot, "Sicherungen", p.FolderName);

        /// <summary>
        /// Die Picons einer Box.
        /// </summary>
        public static string Picons(BoxProfile p) =>
        Path.Combine(DataRoot, "Picons", p.FolderName);
    }
}
