/*
 * Uploads a local file into a fixed Yandex Disk folder through its REST API and confirms the
 * stored copy by size and MD5. UploadAsync hashes the file, creates the folder and checks that it
 * is a directory, then checks the target name. An identical existing file counts as already
 * uploaded, and a different one is an error. It then requests an upload link, checks its scheme
 * and host, streams the bytes through ProgressStreamContent, and polls the resource until its
 * metadata matches. The token is attached to each API request through YandexHttp, never through
 * the client's default headers.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dordabex.Engine;

public sealed class YandexDiskClient {
	private const string RootDir = "disk:/Сканцеляр", ApiBaseUrl = "https://cloud-api.yandex.net/v1/disk/resources";
	private readonly HttpClient _http;
	/// <summary>
	/// Rejects a client with a default Authorization header, so the per-call token is the only
	/// credential on API requests and the PUT to the upload link carries none.
	/// </summary>
	public YandexDiskClient(HttpClient http) { ArgumentNullException.ThrowIfNull(http); if (http.DefaultRequestHeaders.Authorization != null) throw new ArgumentException("Токен должен передаваться отдельно для каждого запроса."); _http = http; }
	public async Task UploadAsync(string token, string localPath, string remoteName, CancellationToken ct = default, IProgress<long>? progress = null) {
		// The token must be non-empty, at most 8192 characters, and free of whitespace and control
		// characters, since it becomes a header value.
		if (string.IsNullOrEmpty(token) || token.Length > 8192 || token.Any(char.IsWhiteSpace) || token.Any(char.IsControl)) throw new ArgumentException("Некорректный токен Диска.", nameof(token));
		// remoteName must form one path segment under RootDir: no slashes, dot segments, control
		// or listed reserved characters, and at most 240 characters.
		if (string.IsNullOrWhiteSpace(remoteName)) throw new ArgumentException("Некорректное имя файла.", nameof(remoteName));
		if (remoteName.Length > 240) throw new ArgumentException("Имя файла превышает 240 символов.", nameof(remoteName));
		if (remoteName.Contains('/') || remoteName.Contains('\\')) throw new ArgumentException("Имя файла не должно содержать слеши.", nameof(remoteName));
		if (remoteName.Any(char.IsControl)) throw new ArgumentException("Имя файла содержит управляющие символы.", nameof(remoteName));
		if (remoteName == "." || remoteName == ".." || remoteName.Any(c => ":*?\"<>|".Contains(c))) throw new ArgumentException("Имя файла содержит недопустимые переходы по каталогам.", nameof(remoteName));
		if (string.IsNullOrWhiteSpace(localPath)) throw new ArgumentException("Путь к локальному файлу не указан.", nameof(localPath));
		if (!File.Exists(localPath)) throw new FileNotFoundException("Локальный файл не найден.", localPath);
		// One read-only stream serves both hashing and upload, so it is rewound after hashing and
		// again before the PUT.
		await using var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		long localSize = fileStream.Length; string localMd5;
		using (var md5 = MD5.Create()) localMd5 = Convert.ToHexString(await md5.ComputeHashAsync(fileStream, ct)).ToLowerInvariant();
		fileStream.Position = 0;
		// Creates the folder; 201 Created and 409 Conflict (already present) both pass.
		using (var r1 = new HttpRequestMessage(HttpMethod.Put, $"{ApiBaseUrl}?path={Uri.EscapeDataString(RootDir)}")) { YandexHttp.Authorize(r1, token); using var resp = await YandexHttp.SendAsync(_http, r1, ct); if (resp.StatusCode != HttpStatusCode.Created && resp.StatusCode != HttpStatusCode.Conflict) YandexHttp.RequireSuccess(resp); }
		// A conflict could also come from a non-folder at that path, so its type must be dir.
		using (var r2 = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}?path={Uri.EscapeDataString(RootDir)}")) { YandexHttp.Authorize(r2, token); using var resp = await YandexHttp.SendAsync(_http, r2, ct); using var doc = await YandexHttp.JsonAsync(resp, ct);
			if (!doc.RootElement.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String || t.GetString() != "dir") throw new IOException("Целевой путь на Яндекс Диске не является папкой."); }
		string remotePath = $"{RootDir}/{remoteName}";
		// An existing file with equal size and MD5 ends the call with full progress and no upload.
		// Any other existing resource is a name clash, and 404 proceeds to upload.
		using (var r3 = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}?path={Uri.EscapeDataString(remotePath)}")) { YandexHttp.Authorize(r3, token); using var resp = await YandexHttp.SendAsync(_http, r3, ct);
			if (resp.StatusCode == HttpStatusCode.OK) { using var doc = await YandexHttp.JsonAsync(resp, ct); var root = doc.RootElement;
				if (root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "file" && root.TryGetProperty("size", out var s) && s.TryGetInt64(out long size) && root.TryGetProperty("md5", out var m) && m.ValueKind == JsonValueKind.String && m.GetString() is string digest && size == localSize && string.Equals(digest, localMd5, StringComparison.OrdinalIgnoreCase)) { progress?.Report(localSize); return; }
				throw new IOException("На Диске уже есть другой файл с таким именем. Выберите новое имя."); }
			if (resp.StatusCode != HttpStatusCode.NotFound) YandexHttp.RequireSuccess(resp); }
		using (var r4 = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/upload?path={Uri.EscapeDataString(remotePath)}&overwrite=false")) { YandexHttp.Authorize(r4, token); using var resp = await YandexHttp.SendAsync(_http, r4, ct); using var doc = await YandexHttp.JsonAsync(resp, ct); var root = doc.RootElement;
			if (!root.TryGetProperty("method", out var meth) || meth.ValueKind != JsonValueKind.String || meth.GetString() != "PUT") throw new IOException("Некорректный метод загрузки Яндекса.");
			if (!root.TryGetProperty("templated", out var tmpl) || tmpl.ValueKind != JsonValueKind.False) throw new IOException("Шаблонизированная ссылка загрузки не поддерживается.");
			if (!root.TryGetProperty("href", out var h) || h.ValueKind != JsonValueKind.String || h.GetString() is not string href || !Uri.TryCreate(href, UriKind.Absolute, out Uri? uploadUri)) throw new IOException("Некорректная ссылка загрузки Яндекса.");
			bool isIpHost = IPAddress.TryParse(uploadUri.Host, out _);
			// The link must be HTTPS on port 443 with no user info, and its host must be a DNS
			// name, not an IP literal, with at least one label before .dst.yandex.net.
			if (uploadUri.Scheme != Uri.UriSchemeHttps || uploadUri.Port != 443 || !string.IsNullOrEmpty(uploadUri.UserInfo) || uploadUri.HostNameType == UriHostNameType.IPv4 || uploadUri.HostNameType == UriHostNameType.IPv6 || isIpHost || uploadUri.Host.Length <= ".dst.yandex.net".Length || !uploadUri.Host.EndsWith(".dst.yandex.net", StringComparison.OrdinalIgnoreCase)) throw new IOException("Небезопасная ссылка для загрузки Яндекса.");
			fileStream.Position = 0; using var putReq = new HttpRequestMessage(HttpMethod.Put, uploadUri); putReq.Content = new ProgressStreamContent(fileStream, progress);
			// 202 Accepted does not mean storage has finished, which is why the loop below polls.
			using (var putResp = await YandexHttp.SendAsync(_http, putReq, ct)) { if (putResp.StatusCode != HttpStatusCode.Created && putResp.StatusCode != HttpStatusCode.Accepted) { YandexHttp.RequireSuccess(putResp); throw new IOException("Яндекс не подтвердил приём файла."); } }
			bool verified = false;
			// Makes up to five metadata reads, 300 ms apart after the first, so about 1.2 s of
			// waiting in total. A 404 keeps polling, other error statuses go through
			// RequireSuccess, and success needs size and MD5 to equal the local values.
			for (int attempt = 1; attempt <= 5; attempt++) { if (attempt > 1) await Task.Delay(300, ct); using var r = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}?path={Uri.EscapeDataString(remotePath)}"); YandexHttp.Authorize(r, token); using var pollResp = await YandexHttp.SendAsync(_http, r, ct);
				if (pollResp.StatusCode == HttpStatusCode.OK) { using var pollDoc = await YandexHttp.JsonAsync(pollResp, ct); var pollRoot = pollDoc.RootElement;
					if (pollRoot.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "file" && pollRoot.TryGetProperty("size", out var s) && s.TryGetInt64(out long size) && pollRoot.TryGetProperty("md5", out var m) && m.ValueKind == JsonValueKind.String) { var md5 = m.GetString(); if (md5 != null && size == localSize && string.Equals(md5, localMd5, StringComparison.OrdinalIgnoreCase)) { verified = true; break; } } }
				else if (pollResp.StatusCode != HttpStatusCode.NotFound) YandexHttp.RequireSuccess(pollResp);
			}
			if (!verified) throw new IOException("Не удалось подтвердить сохранение файла на Яндекс Диске.");
		}
	}
	/// <summary>
	/// Request body that streams the source in 64 KiB chunks and reports cumulative bytes written.
	/// Its length is declared up front, so the request carries Content-Length.
	/// </summary>
	private sealed class ProgressStreamContent : HttpContent {
		private const int BufferSize = 65536;
		private readonly Stream _content;
		private readonly long _length;
		private readonly IProgress<long>? _progress;
		/// <summary>
		/// Length is captured once; TryComputeLength and the final-chunk progress test both use
		/// this value.
		/// </summary>
		public ProgressStreamContent(Stream content, IProgress<long>? progress) { ArgumentNullException.ThrowIfNull(content); _content = content; _progress = progress; _length = content.Length; Headers.ContentLength = _length; }
		protected override bool TryComputeLength(out long length) { length = _length; return true; }
		protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => SerializeToStreamAsync(stream, context, CancellationToken.None);
		protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken) {
			// Rewinds a seekable stream, so a repeated serialization sends the whole file. The 0
			// report marks the start.
			ArgumentNullException.ThrowIfNull(stream); if (_content.CanSeek && _content.Position != 0) _content.Position = 0; cancellationToken.ThrowIfCancellationRequested(); byte[] buffer = new byte[BufferSize]; long totalWritten = 0, lastReported = 0;
			var sw = System.Diagnostics.Stopwatch.StartNew(); _progress?.Report(0);
			int bytesRead;
			// Throttles progress: it reports when the declared length is reached, after 100 ms, or
			// once 64 KiB has built up since the last report, so full-buffer reads report every
			// chunk.
			while ((bytesRead = await _content.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0) { await stream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken); totalWritten += bytesRead; if (totalWritten == _length || sw.ElapsedMilliseconds >= 100 || totalWritten - lastReported >= BufferSize) { _progress?.Report(totalWritten); lastReported = totalWritten; sw.Restart(); } }
			// Reports any bytes written since the last throttled report.
			if (lastReported != totalWritten) _progress?.Report(totalWritten);
		}
		/// <summary>
		/// Disposing the request message disposes this content and, with it, the file stream it
		/// wraps.
		/// </summary>
		protected override void Dispose(bool disposing) { if (disposing) _content.Dispose(); base.Dispose(disposing); }
	}
}
