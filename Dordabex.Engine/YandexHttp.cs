/*
 * Provides shared steps for Yandex HTTP calls. Authorize puts a checked token on a single request,
 * and SendAsync sends it while turning redirects and connection failures into IOException.
 * JsonAsync checks the status through RequireSuccess and reads a small JSON object, and callers
 * dispose the response and document.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Dordabex.Engine;
internal static class YandexHttp
{
 internal static void Authorize(HttpRequestMessage request,string token)
 { if(string.IsNullOrEmpty(token)||token.Length>8192||token.Any(char.IsWhiteSpace)||token.Any(char.IsControl))throw new ArgumentException("Некорректный токен Диска.");request.Headers.Authorization=new("OAuth",token);}
 /// <summary>
 /// Refusing a client-wide Authorization header keeps the token tied to each request. A final URI
 /// that differs from the one sent means a redirect was followed, so the response is refused.
 /// Cancellation is not caught here.
 /// </summary>
 internal static async Task<HttpResponseMessage> SendAsync(HttpClient http,HttpRequestMessage request,CancellationToken ct)
 { if(http.DefaultRequestHeaders.Authorization is not null)throw new ArgumentException("Токен должен передаваться отдельно для каждого запроса.");try{var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);var final=response.RequestMessage?.RequestUri;if(final is not null&&final!=request.RequestUri){response.Dispose();throw new IOException("Перенаправление запроса Яндекса запрещено.");}return response;}catch(HttpRequestException){throw new IOException("Нет соединения с Яндексом. Локальный файл сохранён; повторите отправку позже.");}}
 /// <summary>
 /// Every non-success status becomes an IOException, and 401 and 403 share one message.
 /// </summary>
 internal static void RequireSuccess(HttpResponseMessage response)
 { if(response.IsSuccessStatusCode)return;string message=response.StatusCode switch{HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden=>"Доступ к Яндексу истёк или запрещён. Подключите Диск заново.",HttpStatusCode.Conflict=>"На Диске уже есть другой файл с таким именем. Выберите новое имя.",HttpStatusCode.InsufficientStorage=>"На Яндекс Диске недостаточно места.",HttpStatusCode.TooManyRequests=>"Яндекс ограничил частоту запросов. Повторите отправку позже.",_=>$"Яндекс вернул ошибку {(int)response.StatusCode}. Файл сохранён локально."};throw new IOException(message);}
 /// <summary>
 /// The body is read under its own 30-second limit and capped at 64 KiB. For example, with 63 KiB
 /// already read, a 4096-byte chunk makes 68608, which is over 65536, so it throws.
 /// </summary>
 internal static async Task<JsonDocument> JsonAsync(HttpResponseMessage response,CancellationToken ct)
 { RequireSuccess(response);using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));var input=await response.Content.ReadAsStreamAsync(timeout.Token);try{using var bytes=new MemoryStream();var buf=new byte[4096];int n;while((n=await input.ReadAsync(buf,timeout.Token))>0){if(bytes.Length+n>64*1024)throw new InvalidDataException("Слишком большой ответ Яндекса.");bytes.Write(buf,0,n);}try{var document=JsonDocument.Parse(bytes.ToArray());if(document.RootElement.ValueKind!=JsonValueKind.Object){document.Dispose();throw new InvalidDataException("Ответ Яндекса не содержит объект данных.");}return document;}catch(JsonException){throw new InvalidDataException("Яндекс вернул некорректный ответ.");}}finally{if(input is not null)await input.DisposeAsync();}}
}
