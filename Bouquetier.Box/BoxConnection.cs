namespace Bouquetier.Box;


using Bouquetier.Core;

/// <summary>Die aktuelle Box-Verbindung (Anmeldung aus dem Schlüsselbund).</summary>
public sealed record BoxConnection(BoxProfile Profile, string Password)
{

	/// <summary>Die Adresse (ohne Leerzeichen); ohne sie geht nichts.</summary>
	public string Host =>
		Profile.Host.Trim() is { Length: > 0 } host
			? host
			: throw new BoxException(Loc.T("Bitte zuerst in den Einstellungen die Adresse der Box eintragen."));
}
