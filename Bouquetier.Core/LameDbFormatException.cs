namespace Bouquetier.Core;

/// <summary>Der Inhalt unter dem Dateinamen lamedb hat ein unbekanntes Format.</summary>
public sealed class LameDbFormatException() : Exception(Loc.T("Unbekanntes lamedb-Format."));
