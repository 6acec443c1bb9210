/*
 * Talks to the box's OpenWebif over HTTP GET with Basic authentication and reads values out of its
 * XML replies. Every request goes through Get, which handles logging. GetCore builds the URL and
 * the header and turns network, timeout and status failures into BoxException. The public commands
 * and queries pass a path and query values to Get. Replies are read with Tag, a plain text search
 * for a single element, and numbers are taken from the text by Number. A custom HttpMessageHandler
 * can be passed in place of the default handler.
 */
namespace Bouquetier.Box;

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

using Bouquetier.Core;

/// <summary>OpenWebif der Box (Anmeldung per HTTP-Basic).</summary>
public sealed class WebIf(BoxConnection connection, HttpMessageHandler? handler = null)
{

	/// <summary>
	/// One client per instance, with a 15-second limit on each request.
	/// </summary>
	readonly HttpClient _http = new(handler ?? new HttpClientHandler())
	{
		Timeout = System.TimeSpan.FromSeconds(15)
	};

	/// <summary>
	/// With quiet set, success is not logged, which the status queries use; failures as
	/// BoxException are always logged.
	/// </summary>
	async Task<string> Get(string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default, bool quiet = false)
	{
		var watch = Stopwatch.StartNew();
		try
		{
			var body = await GetCore(path, query, ct);
			if (!quiet)
			{
				BoxLog.Shared.Ok("HTTP", $"{path} → 200 in {BoxLog.Seconds(watch)}, {Encoding.UTF8.GetByteCount(body)} Bytes");
			}
			return body;
		}
		catch (BoxException ex)
		{
			BoxLog.Shared.Error("HTTP", $"{path} fehlgeschlagen nach {BoxLog.Seconds(watch)}: {ex.Message}");
			throw;
		}
	}

	async Task<string> GetCore(string path, IReadOnlyDictionary<string, string>? query, CancellationToken ct)
	{
		var profile = connection.Profile;
		// Keys are sorted and only the values are escaped, so {mode: 0} gives "?mode=0".
		var arguments = query is { Count: > 0 }
				? "?" + string.Join('&', query.OrderBy(kv => kv.Key).Select(
						kv => kv.Key + "=" + System.Uri.EscapeDataString(kv.Value)))
				: "";
		// An address containing ':' that is not already in brackets is bracketed, so "fe80::1"
		// becomes "[fe80::1]".
		var host = connection.Host.Contains(':') && !connection.Host.StartsWith('[')
				? "[" + connection.Host + "]" // IPv6-Literale brauchen Klammern
				: connection.Host;
		using var request = new HttpRequestMessage(HttpMethod.Get,
				$"http://{host}:{profile.HttpPort}{path}{arguments}")
		{
			Headers = {
						Authorization = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(
								Encoding.UTF8.GetBytes(profile.User.Trim() + ":" + connection.Password)))
					}
		};
		HttpResponseMessage response;
		try
		{
			response = await _http.SendAsync(request, ct);
		}
		catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
		{
			throw new BoxException(Loc.F("OpenWebif (%@:%@) antwortet nicht.", connection.Host, profile.HttpPort), ex);
		}
		catch (HttpRequestException ex)
		{
			var detail = ex.InnerException switch
			{
				SocketException { SocketErrorCode: SocketError.ConnectionRefused } => Loc.T("Verbindung abgelehnt (ist OpenWebif aktiv und der HTTP-Port richtig?)."),
				SocketException { SocketErrorCode: SocketError.HostNotFound } =>
						Loc.T("Adresse nicht gefunden."),
				_ => ex.Message
			};
			throw new BoxException(Loc.F("Keine HTTP-Verbindung zu %@:%@: %@", connection.Host, profile.HttpPort, detail), ex);
		}
		using (response)
		{
			// 401 gets its own message about the login before the general status check.
			if (response.StatusCode is HttpStatusCode.Unauthorized)
			{
				throw new BoxException(Loc.T("OpenWebif hat die Anmeldung abgelehnt – Benutzer und Passwort prüfen."));
			}
			if (!response.IsSuccessStatusCode)
			{
				throw new BoxException(Loc.F("OpenWebif meldet HTTP %@ für %@.", (int)response.StatusCode, path));
			}
			return await response.Content.ReadAsStringAsync(ct);
		}
	}

	/// <summary>Lädt die Senderliste neu.</summary>
	public Task ReloadServices(int mode = 0, CancellationToken ct = default) =>
			Get("/web/servicelistreload", new Dictionary<string, string> { ["mode"] = mode.ToString() }, ct);

	public Task Zap(string reference, CancellationToken ct = default) =>
			Get("/web/zap", new Dictionary<string, string> { ["sRef"] = reference }, ct);

	/// <summary>Power-Aktion (Standby umschalten, Neustart, GUI-Neustart).</summary>
	/// <remarks>Der Befehl schickt die Box oft so schnell herunter, dass sie keine
	/// Quittung mehr schickt – ein Fehler für Neustart/GUI-Neustart ist darum kein Misserfolg.</remarks>
	public async Task SetPowerState(PowerState state, CancellationToken ct = default)
	{
		// For Reboot and RestartGui, a BoxException is swallowed, because the box may go down
		// before it answers.
		try
		{
			await Get("/web/powerstate", new Dictionary<string, string> { ["newstate"] = ((int)state).ToString() }, ct);
		}
		catch (BoxException) when (state != PowerState.ToggleStandby)
		{
		}
	}

	/// <summary>
	/// The values are sent as numbers in newstate, for example Reboot as 2.
	/// </summary>
	public enum PowerState { ToggleStandby = 0, Reboot = 2, RestartGui = 3 }

	/// <summary>Empfangsdaten des laufenden Senders (SNR in dB, AGC).</summary>
	public async Task<SignalInfo> Signal(CancellationToken ct = default)
	{
		// Each element that is missing, empty or "N/A" gives null in the result.
		var xml = await Get("/web/signal", null, ct, quiet: true);
		return new SignalInfo(
				Number(Tag("e2snr", xml)),
				Tag("e2snrdb", xml),
				Number(Tag("e2acg", xml)),
				Number(Tag("e2ber", xml)));
	}

	/// <summary>Die Referenz des gerade laufenden Diensts.</summary>
	public async Task<string?> CurrentServiceReference(CancellationToken ct = default)
	{
		// Each of the two current-service methods sends its own request to the same path.
		var xml = await Get("/web/subservices", null, ct, quiet: true);
		return Tag("e2servicereference", xml);
	}

	/// <summary>Der Name des gerade laufenden Diensts.</summary>
	public async Task<string?> CurrentServiceName(CancellationToken ct = default)
	{
		var xml = await Get("/web/subservices", null, ct, quiet: true);
		return Tag("e2servicename", xml);
	}

	/// <summary>Geräteangaben für den Verbindungstest.</summary>
	public async Task<string> DeviceInfo(CancellationToken ct = default)
	{
		var xml = await Get("/web/deviceinfo", null, ct);
		// The device name comes first and the model is the fallback; for the image, the distro
		// version is preferred over the image version.
		var name = Tag("e2devicename", xml) ?? Tag("e2model", xml);
		var image = new[] { Tag("e2distroversion", xml), Tag("e2imageversion", xml) }.FirstOrDefault(s => s is not null);
		return (name, image) switch
		{
			(null, null) => Loc.T("OpenWebif antwortet"),
			(null, _) => image!,
			(_, null) => name,
			_ => name + ", " + image
		};
	}

	/// <summary>Der Inhalt eines einfachen XML-Elements (Box-Antworten sind so aufgebaut).</summary>
	public static string? Tag(string name, string xml)
	{
		var open = "<" + name + ">";
		// Only the first match of the exact opening tag counts, so a tag with attributes is not
		// found.
		var start = xml.IndexOf(open, System.StringComparison.Ordinal);
		if (start < 0)
		{
			return null;
		}
		// Moves past the opening tag, whose length is the name plus the two angle brackets.
		start += name.Length + 2;
		var end = xml.IndexOf("</" + name + ">", start, System.StringComparison.Ordinal);
		if (end < 0)
		{
			return null;
		}
		var value = WebUtility.HtmlDecode(xml[start..end]).Trim();
		// Empty text and "N/A" both count as no value.
		return value.Length is 0 || value == "N/A" ? null : value;
	}

	static int? Number(string? s)
	{
		if (s is null)
		{
			return null;
		}
		// All digits in the text are joined, so "87 %" gives 87; at most 9 digits are kept, so the
		// number fits in an int, and text with no digits gives null.
		string numberText = new(s.Where(char.IsDigit).Take(9).ToArray());
		return int.TryParse(numberText, out var value) ? value : null;
	}
}

/// <summary>Signaldaten eines Senders: SNR als Fortschritt (%) und als dB-Wert, AGC.</summary>
public sealed record SignalInfo(int? Snr, string? SnrDb, int? Agc, int? Ber);
