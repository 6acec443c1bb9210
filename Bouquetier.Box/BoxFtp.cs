/*
 * Manages one FTP session to the box and uploads, downloads, lists and deletes files under the
 * profile's directory unless another directory is passed. Every public method first calls Client,
 * which reuses the open connection or builds a new one, so a single login serves several calls.
 * The work then runs inside Logged, which writes start, duration and result to the shared log.
 * Library errors are turned into BoxException by Wrap, while cancellations pass through unchanged.
 * DisposeAsync ends the shared session.
 */
namespace Bouquetier.Box;

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;

using FluentFTP;

using Bouquetier.Core;

/// <summary>FTP mit der Box (OpenATV-Standard: Benutzer root, Port 21, Passiv-Modus).</summary>
public sealed class BoxFtp(BoxConnection connection) : IAsyncDisposable
{

	/// <summary>
	/// Applied to the connect, read, data-connect and data-read timeouts when each client is
	/// created; the default of 30 seconds becomes 30000 ms.
	/// </summary>
	public System.TimeSpan Timeout { get; init; } = System.TimeSpan.FromSeconds(30);

	/// <summary>
	/// The shared session; it is null until the first call and again after DisposeAsync.
	/// </summary>
	AsyncFtpClient? _client;

	async Task<AsyncFtpClient> Client(CancellationToken ct)
	{
		// A client that is still connected is reused; a client whose connection dropped falls
		// through and is replaced below.
		if (_client is { IsConnected: true })
		{
			return _client;
		}
		var client = new AsyncFtpClient(
				connection.Host, connection.Profile.User.Trim(), connection.Password,
				connection.Profile.FtpPort)
		{
			Encoding = Encoding.UTF8
		};
		client.Config.ConnectTimeout = (int)Timeout.TotalMilliseconds;
		client.Config.ReadTimeout = (int)Timeout.TotalMilliseconds;
		client.Config.DataConnectionConnectTimeout = (int)Timeout.TotalMilliseconds;
		client.Config.DataConnectionReadTimeout = (int)Timeout.TotalMilliseconds;
		// Plain FTP without TLS, with UTF-8 used for file names.
		client.Config.EncryptionMode = FtpEncryptionMode.None;
		var log = BoxLog.Shared;
		log.Info("FTP", $"Verbinden: {connection.Host}:{connection.Profile.FtpPort} als {connection.Profile.User.Trim()}");
		var watch = Stopwatch.StartNew();
		try
		{
			await client.Connect(ct);
		}
		catch (System.Exception ex) when (ex is not OperationCanceledException)
		{
			// The new client is disposed on failure, and _client keeps its previous value, so the
			// next call tries again.
			await client.DisposeAsync();
			var error = Wrap(ex, Loc.F("Keine FTP-Verbindung zu %@:%@", connection.Host, connection.Profile.FtpPort));
			log.Error("FTP", "Verbinden fehlgeschlagen nach " + BoxLog.Seconds(watch) + ": " + error.Message);
			throw error;
		}
		log.Ok("FTP", "Verbunden in " + BoxLog.Seconds(watch));
		// The client whose connection dropped is released before the new one takes its place.
		if (_client is { } dropped)
		{
			await dropped.DisposeAsync();
		}
		_client = client;
		return client;
	}

	/// <summary>Führt eine FTP-Aktion mit Protokoll (Rohprotokoll der Bibliothek ist stumm).</summary>
	static async Task<T> Logged<T>(
			string action, string what, System.Func<Task<T>> work, System.Func<T, string> result)
	{
		// Cancellations skip the error log and are rethrown as they are; other errors are logged
		// with elapsed time and rethrown unchanged.
		var log = BoxLog.Shared;
		log.Info("FTP", action + ": " + what);
		var watch = Stopwatch.StartNew();
		try
		{
			var value = await work();
			// The text from result is appended directly, so each caller starts it with a comma or
			// space, or returns an empty string.
			log.Ok("FTP", action + " fertig in " + BoxLog.Seconds(watch) + result(value));
			return value;
		}
		catch (System.Exception ex) when (ex is not OperationCanceledException)
		{
			log.Error("FTP", $"{action} fehlgeschlagen nach {BoxLog.Seconds(watch)}: {ex.Message}");
			throw;
		}
	}

	/// <summary>
	/// Makes the path absolute with exactly one separator: "hdd" and "x" give "/hdd/x", and
	/// "/etc/enigma2/" and "a" give "/etc/enigma2/a".
	/// </summary>
	static string Join(string directory, string file)
	{
		var dir = directory.StartsWith('/') ? directory : "/" + directory;
		return (dir.EndsWith('/') ? dir : dir + "/") + file;
	}

	public async Task<List<string>> ListFiles(string? directory = null, CancellationToken ct = default)
	{
		var client = await Client(ct);
		var dir = directory ?? connection.Profile.NormalizedDirectory;
		return await Logged<List<string>>("Auflisten", dir, async () =>
		{
			try
			{
				// Only files and links are returned, as bare names; subdirectories are left out.
				return [.. (await client.GetListing(dir, ct)).Where(i => i.Type is FtpObjectType.File or FtpObjectType.Link).Select(i => i.Name)];
			}
			catch (System.Exception ex) when (ex is not OperationCanceledException)
			{
				throw Wrap(ex, Loc.F("Verzeichnis %@ nicht lesbar", dir));
			}
		}, r => $", {r.Count} Dateien");
	}

	public async Task<byte[]> Download(string name, string? directory = null, CancellationToken ct = default)
	{
		var client = await Client(ct);
		var path = Join(directory ?? connection.Profile.NormalizedDirectory, name);
		return await Logged("Laden", path, async () =>
		{
			try
			{
				return await client.DownloadBytes(path, ct)
						?? throw new BoxException(Loc.F("%@ konnte nicht geladen werden.", path));
			}
			catch (System.Exception ex) when (ex is not OperationCanceledException and not BoxException)
			{
				throw Wrap(ex, Loc.F("%@ konnte nicht geladen werden", path));
			}
		}, r => $", {r.Length} Bytes empfangen");
	}

	/// <summary>Löscht eine Datei; fehlt sie schon, ist das nicht schlimm.</summary>
	public async Task Delete(string name, string? directory = null, CancellationToken ct = default)
	{
		var client = await Client(ct);
		var path = Join(directory ?? connection.Profile.NormalizedDirectory, name);
		await Logged("Löschen", path, async () =>
		{
			try
			{
				// A missing file returns false instead of failing, and the log then adds "(war
				// nicht vorhanden)".
				if (!await client.FileExists(path, ct))
				{
					return false;
				}
				await client.DeleteFile(path, ct);
				return true;
			}
			catch (System.Exception ex) when (ex is not OperationCanceledException)
			{
				throw Wrap(ex, Loc.F("%@ konnte nicht gelöscht werden", path));
			}
		}, deleted => deleted ? "" : " (war nicht vorhanden)");
	}

	public async Task Upload(byte[] data, string name, string? directory = null, CancellationToken ct = default)
	{
		var client = await Client(ct);
		var path = Join(directory ?? connection.Profile.NormalizedDirectory, name);
		await Logged("Senden", path, async () =>
		{
			FtpStatus status;
			try
			{
				// Existing files are overwritten, and the true argument lets the library create
				// the remote directory if needed.
				status = await client.UploadBytes(data, path, FtpRemoteExists.Overwrite, true, null, ct);
			}
			catch (System.Exception ex) when (ex is not OperationCanceledException)
			{
				throw Wrap(ex, Loc.F("%@ konnte nicht gesendet werden", path));
			}
			if (status is FtpStatus.Failed)
			{
				throw new BoxException(Loc.F("%@ konnte nicht gesendet werden.", path));
			}
			return data.Length;
		}, n => $", {n} Bytes gesendet");
	}

	/// <summary>Alle Dateien mit einer einzigen Anmeldung übertragen.</summary>
	public async Task UploadFiles(IReadOnlyList<(string source, string name)> files, string directory, System.Action<int, int>? progress = null, CancellationToken ct = default)
	{
		if (files.Count == 0)
		{
			return;
		}
		var client = await Client(ct);
		await Logged("Senden", $"{files.Count} Dateien nach {directory}", async () =>
		{
			for (var i = 0; i < files.Count; ++i)
			{
				ct.ThrowIfCancellationRequested();
				// Progress is reported before every 25th file and once at the end, so 60 files
				// report (0,60), (25,60), (50,60) and (60,60).
				if (i % 25 == 0)
				{
					progress?.Invoke(i, files.Count);
				}
				var path = Join(directory, files[i].name);
				FtpStatus status;
				try
				{
					// Only the first file may create the target directory; all the others go into
					// the same directory.
					status = await client.UploadFile(files[i].source, path, FtpRemoteExists.Overwrite, i == 0, FtpVerify.None, null, ct);
				}
				catch (System.Exception ex) when (ex is not OperationCanceledException)
				{
					throw Wrap(ex, Loc.F("%@ konnte nicht gesendet werden", path));
				}
				if (status is FtpStatus.Failed)
				{
					throw new BoxException(Loc.F("%@ konnte nicht gesendet werden.", path));
				}
			}
			progress?.Invoke(files.Count, files.Count);
			return files.Count;
		}, n => $", {n} Dateien gesendet");
	}

	static BoxException Wrap(System.Exception ex, string what)
	{
		// The detail depends on the exception type; for unknown types the inner message is
		// preferred, because it usually names the real cause.
		var detail = ex switch
		{
			FluentFTP.Exceptions.FtpAuthenticationException => Loc.T("Anmeldung abgelehnt – Benutzer und Passwort prüfen."),
			FluentFTP.Exceptions.FtpCommandException command => command.Message,
			System.TimeoutException => Loc.T("Zeitüberschreitung."),
			SocketException socket => socket.SocketErrorCode is SocketError.ConnectionRefused
					? Loc.T("Verbindung abgelehnt (ist FTP auf der Box aktiv?).")
					: socket.Message,
			_ => ex.InnerException?.Message ?? ex.Message
		};
		// The original exception is kept as the inner exception, and the message reads "what:
		// detail".
		return new BoxException(what + ": " + detail, ex);
	}

	public async ValueTask DisposeAsync()
	{
		if (_client is { } client)
		{
			// Errors from Disconnect are ignored, so the client is still disposed; setting _client
			// to null makes a second call do nothing.
			try { await client.Disconnect(); } catch { }
			await client.DisposeAsync();
			_client = null;
		}
	}
}
