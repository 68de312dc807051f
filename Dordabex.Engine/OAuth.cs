/*
 * Runs a Yandex OAuth authorization-code sign-in with PKCE for Disk read and write access.
 * CreateAttempt makes a random state and verifier and builds the authorize URL. SignInAsync
 * listens on the loopback redirect address, opens the browser and waits for a callback that
 * ValidateCallback accepts, then ExchangeAsync trades the code and verifier for a token.
 * GetAccountIdAsync reads the account id with that token, and every call goes through YandexHttp.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Collections.Generic;

namespace Dordabex.Engine;

public sealed record YandexToken(string AccessToken,DateTimeOffset? ExpiresAt)
{
 /// <summary>
 /// The record's generated ToString would print every property, including the access token, so this
 /// returns only the type name.
 /// </summary>
 public override string ToString()=>"YandexToken";
}
public sealed record OAuthAttempt(string ClientId,Uri RedirectUri,string State,string Verifier,Uri AuthorizationUri)
{
 /// <summary>
 /// This likewise keeps the state and verifier out of the attempt's string form.
 /// </summary>
 public override string ToString()=>"OAuthAttempt";
}
public static class YandexOAuth
{
 /// <summary>
 /// Standard Base64 is made URL-safe and unpadded: 32 bytes give 44 characters ending in one '=',
 /// which is trimmed to 43.
 /// </summary>
 private static string Base64Url(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
 public static OAuthAttempt CreateAttempt(string clientId,Uri redirectUri)
 { if(!Regex.IsMatch(clientId,"^[0-9a-fA-F]{32}$"))throw new ArgumentException("Client ID должен содержать 32 шестнадцатеричных символа.");
 if(!redirectUri.IsAbsoluteUri||redirectUri.Scheme!="http"||redirectUri.Host!="127.0.0.1"||redirectUri.Port<1024||redirectUri.AbsolutePath!="/oauth/callback"||redirectUri.Query.Length>0||redirectUri.Fragment.Length>0||redirectUri.UserInfo.Length>0)throw new ArgumentException("Redirect URI должен быть локальным адресом /oauth/callback.");
 // The state and verifier are each 32 random bytes. The challenge is the hash of the verifier's
 // ASCII bytes, and the token endpoint checks it against the verifier sent in ExchangeAsync.
 var state=Base64Url(RandomNumberGenerator.GetBytes(32));var verifier=Base64Url(RandomNumberGenerator.GetBytes(32));var challenge=Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
 var parameters=new Dictionary<string,string>{["response_type"]="code",["client_id"]=clientId,["redirect_uri"]=redirectUri.AbsoluteUri,["state"]=state,["scope"]="cloud_api:disk.read cloud_api:disk.write",["code_challenge_method"]="S256",["code_challenge"]=challenge};
 // The caller must keep the returned attempt, because the callback check needs its State and the
 // exchange needs its Verifier.
 var query=string.Join('&',parameters.Select(x=>Uri.EscapeDataString(x.Key)+"="+Uri.EscapeDataString(x.Value)));return new(clientId,redirectUri,state,verifier,new("https://oauth.yandex.ru/authorize?"+query));}
 /// <summary>
 /// A callback is accepted only at the redirect URI's exact scheme, host, port and path, with no
 /// fragment and at most 8192 query characters. It returns the code or throws.
 /// </summary>
 public static string ValidateCallback(OAuthAttempt attempt,Uri callback)
 { if(!callback.IsAbsoluteUri||callback.GetLeftPart(UriPartial.Path)!=attempt.RedirectUri.AbsoluteUri||callback.Fragment.Length>0||callback.Query.Length>8192)throw new InvalidDataException("Неверный адрес ответа OAuth.");
  var values=new Dictionary<string,string>(StringComparer.Ordinal);
  // A repeated key rejects the whole callback, so a second state or code cannot replace the first.
  foreach(var pair in callback.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){var parts=pair.Split('=',2);var key=Uri.UnescapeDataString(parts[0].Replace('+',' '));var value=Uri.UnescapeDataString((parts.Length>1?parts[1]:"").Replace('+',' '));if(!values.TryAdd(key,value))throw new InvalidDataException("Повторяющиеся параметры ответа OAuth.");}
  // State is checked before error, so a denial with a wrong or missing state counts as a bad
  // callback rather than a denial.
  if(!values.TryGetValue("state",out var actualState)||!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(actualState),Encoding.UTF8.GetBytes(attempt.State)))throw new InvalidDataException("Ответ не соответствует текущему запросу входа.");
  if(values.ContainsKey("error"))throw new UnauthorizedAccessException("Вход в Яндекс не разрешён. Повторите подключение.");
  if(!values.TryGetValue("code",out var code) || string.IsNullOrEmpty(code) || code.Length>2048 || code.Any(char.IsWhiteSpace) || code.Any(char.IsControl))throw new InvalidDataException("В ответе OAuth нет кода входа.");return code;}
 public static async Task<YandexToken> ExchangeAsync(HttpClient http,OAuthAttempt attempt,string code,CancellationToken ct=default)
 { if(string.IsNullOrEmpty(code)||code.Length>2048||code.Any(char.IsWhiteSpace)||code.Any(char.IsControl))throw new ArgumentException("Некорректный код входа.");using var request=new HttpRequestMessage(HttpMethod.Post,"https://oauth.yandex.ru/token");request.Content=new FormUrlEncodedContent(new Dictionary<string,string>{["grant_type"]="authorization_code",["client_id"]=attempt.ClientId,["code"]=code,["code_verifier"]=attempt.Verifier});
 using var response=await YandexHttp.SendAsync(http,request,ct);using var document=await YandexHttp.JsonAsync(response,ct);var root=document.RootElement;if(!root.TryGetProperty("access_token",out var tokenElement)||tokenElement.ValueKind!=JsonValueKind.String||!root.TryGetProperty("token_type",out var typeElement)||typeElement.ValueKind!=JsonValueKind.String||typeElement.GetString()!="bearer")throw new InvalidDataException("Некорректный ответ входа Яндекса.");
 // Authorizing a throwaway request runs Authorize's checks on the new token, so a malformed token
 // fails here. If expires_in is present, it must be 1 second to ten years. For example, 3600 gives
 // an expiry one hour after the response is read.
 var token=tokenElement.GetString()!;using(var authorized=new HttpRequestMessage())YandexHttp.Authorize(authorized,token);DateTimeOffset? expires=null;if(root.TryGetProperty("expires_in",out var expiresElement)){if(expiresElement.ValueKind!=JsonValueKind.Number||!expiresElement.TryGetInt64(out var seconds)||seconds<=0||seconds>3650L*24*60*60)throw new InvalidDataException("Неверный срок доступа Яндекса.");expires=DateTimeOffset.UtcNow.AddSeconds(seconds);}return new(token,expires);}
 public static async Task<YandexToken> SignInAsync(HttpClient http,OAuthAttempt attempt,Action<Uri> launchBrowser,CancellationToken ct=default)
 { using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(5));timeout.Token.ThrowIfCancellationRequested();using var listener=new HttpListener();listener.Prefixes.Add(attempt.RedirectUri.GetLeftPart(UriPartial.Authority)+"/");
  // The listener starts before the browser opens, so the redirect always finds it. A busy port
  // becomes an IOException.
  try{listener.Start();}catch(HttpListenerException){throw new IOException("Не удалось открыть локальный адрес входа. Возможно, порт занят.");}launchBrowser(attempt.AuthorizationUri);
  // Requests to other paths get a 404, and a non-GET or rejected callback gets a 400. In both
  // cases the loop keeps waiting, so a stray request does not end the sign-in. Only a denial, a
  // valid code or the five-minute limit ends it.
  while(true){var context=await listener.GetContextAsync().WaitAsync(timeout.Token);if(context.Request.Url is not null&&!string.Equals(context.Request.Url.AbsolutePath,attempt.RedirectUri.AbsolutePath,StringComparison.Ordinal)){context.Response.StatusCode=404;context.Response.KeepAlive=false;context.Response.Close();continue;}string? code=null;Exception? denial=null;try{if(context.Request.HttpMethod!="GET"||context.Request.Url is null)throw new InvalidDataException();code=ValidateCallback(attempt,context.Request.Url);}catch(InvalidDataException){}catch(UnauthorizedAccessException ex){denial=ex;}
   // The browser always gets its reply first. After that, a denial is rethrown, and a valid code
   // is exchanged under the same time limit.
   context.Response.StatusCode=code is null?400:200;context.Response.ContentType="text/plain; charset=utf-8";var message=Encoding.UTF8.GetBytes(code is null?"Вход не выполнен. Вернитесь в Сканцеляр.":"Ответ Яндекса получен. Вернитесь в Сканцеляр для завершения входа.");context.Response.ContentLength64=message.Length;context.Response.KeepAlive=false;try{await context.Response.OutputStream.WriteAsync(message,timeout.Token);}finally{context.Response.Close();}if(denial is not null)throw denial;if(code is not null)return await ExchangeAsync(http,attempt,code,timeout.Token);}
 }
 /// <summary>
 /// The account id must be a non-empty string of at most 80 ASCII digits, or InvalidDataException
 /// is thrown.
 /// </summary>
 public static async Task<string> GetAccountIdAsync(HttpClient http,string token,CancellationToken ct=default)
 { using var request=new HttpRequestMessage(HttpMethod.Get,"https://login.yandex.ru/info?format=json");YandexHttp.Authorize(request,token);using var response=await YandexHttp.SendAsync(http,request,ct);using var document=await YandexHttp.JsonAsync(response,ct);if(!document.RootElement.TryGetProperty("id",out var id)||id.ValueKind!=JsonValueKind.String||string.IsNullOrEmpty(id.GetString())||id.GetString()!.Length>80||id.GetString()!.Any(c=>!char.IsAsciiDigit(c)))throw new InvalidDataException("Не удалось определить аккаунт Яндекса.");return id.GetString()!;}
}
