namespace Bouquetier.Box;

/// <summary>Ein Fehler im Umgang mit der Box, mit einer Meldung für den Anwender.</summary>
public sealed class BoxException(string message, Exception? inner = null) : Exception(message, inner);
