namespace Bouquetier.Box;

/// <summary>
/// Die Speicherung der Box-Passwörter, je Konto.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// A null result has to be handled as no password stored for that account.
    /// </summary>
    string? Read(string account);
    void Write(string account, string password);
    void Delete(string account);

    /// <summary>Ob Passwörter dauerhaft gespeichert werden.</summary>
    bool IsPersistent { get; }
}
