/*
 * Talks to the cloud REST service for the terminal: it logs in, keeps the bearer and refresh
 * tokens in the database config, uploads test records, telemetry, usage logs and images, and pulls
 * products, lots, producer keys, algorithm packages and reader leases. Every request is built by
 * CreateRequest from ServerUrl and the stored token, then sent through one HttpClient wrapped in
 * TokenRefreshHandler, which reads and writes the same stored tokens. Calls other than login,
 * session validation and the compat, health and version probes first await EnsureLoggedInAsync,
 * which can log in again from stored credentials under a lock. Most failures come back as Result
 * values carrying a cause (unauthorized, HTTP status, network, timeout, parse), usually also
 * announced through LogMessage; a few probes return null, false or true instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using BeldeDor.Abstractions.Versioning;
using TelemetryEventEntity = BeldeDor.Data.Terminal.Entities.TelemetryEventEntity;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Options;
using beldedor.Resources;
using Serilog;

namespace beldedor.Services;

/// <summary>
/// Holds no session state in memory: the server address, tokens, credentials and API key are all
/// read from and written to the database config on each access. Two instances over the same
/// database therefore see each other's logins and logouts.
/// </summary>
public class CloudService : ICloudService
{
    /// <summary>
    /// Shared deserializer settings for typed responses: case-insensitive property names, and
    /// numbers accepted when the server sends them as JSON strings, so "12" still fills an int
    /// field. Only some calls pass these; a few build their own options without string-number
    /// reading, and others use the library defaults.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// The single client for the service's lifetime. Its handler chain is fixed in the constructor,
    /// so every call shares TokenRefreshHandler and the configured timeout.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IDatabaseService _db;
    /// <summary>
    /// Returned by CloudApiKey when the database holds no value at all. It comes from the terminal
    /// options, or from the built-in literal in the constructor when none are given.
    /// </summary>
    private readonly string _defaultApiKey;
    private readonly IDeviceSerialProvider _deviceSerialProvider;
    private readonly ILogger _log = Log.ForContext<CloudService>();
    /// <summary>
    /// Binary semaphore that serializes automatic re-login in EnsureLoggedInAsync. Concurrent
    /// callers wait on it instead of each posting credentials.
    /// </summary>
    private readonly SemaphoreSlim _reloginLock = new SemaphoreSlim(1, 1);
    private readonly OemProfileService _oem;

    public string ServerUrl
    {
        get
        {
            // The value stored in the database wins. The OEM profile default is used only when the
            // stored value is null, empty or whitespace, and an empty string is returned when
            // neither is set, which makes IsConfigured false.
            var url = _db.GetConfig("cloud_server_url");
            if (!string.IsNullOrWhiteSpace(url))
                return url;
            return _oem?.Current?.ServiceDefaults?.DefaultCloudServerUrl ?? "";
        }
        set => _db.SetConfig("cloud_server_url", value);
    }

    /// <summary>
    /// Both token properties store an empty string when given null. IsLoggedIn tests for
    /// null-or-whitespace, so Logout's null assignments read back as logged out.
    /// </summary>
    public string AuthToken
    {
        get => _db.GetConfig("cloud_auth_token");
        set => _db.SetConfig("cloud_auth_token", value ?? "");
    }

    public string RefreshToken
    {
        get => _db.GetConfig("cloud_refresh_token");
        set => _db.SetConfig("cloud_refresh_token", value ?? "");
    }

    /// <summary>
    /// Only checks that an address exists. It never contacts the server, so an unreachable or wrong
    /// address still counts as configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerUrl);

    /// <summary>
    /// True whenever any token text is stored, even an expired one. Real validity is checked only
    /// by ValidateSessionAsync, or found out by a 401 during a call.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(AuthToken);

    public string CloudApiKey
    {
        // The fallback applies only when the stored value is null. Assigning null stores an empty
        // string, and that empty string is returned from then on instead of the default.
        get => _db.GetConfig("cloud_api_key") ?? _defaultApiKey;
        set => _db.SetConfig("cloud_api_key", value ?? "");
    }

    /// <summary>
    /// Receives finished, localized log lines built from ExecutionLog templates, or from ad hoc
    /// text in activation and device registration. Subscribers get them synchronously on the
    /// calling thread.
    /// </summary>
    public event Action<string> LogMessage;

    /// <summary>
    /// Raised by ValidateSessionAsync after a 401 and by TokenRefreshHandler through its
    /// OnSessionExpired callback. Subscribers may therefore be called from inside an in-flight
    /// request.
    /// </summary>
    public event Action SessionExpired;

    /// <summary>
    /// Every dependency except the database is optional. With no options the API key falls back to
    /// the built-in literal and the timeout to 30 seconds; with no serial provider, uploads send a
    /// null deviceSerial and ListProductsForDeviceAsync fails as not configured.
    /// </summary>
    public CloudService(
        IDatabaseService db,
        IOptions<TerminalOptions> options = null,
        HttpMessageHandler handler = null,
        IDeviceSerialProvider deviceSerialProvider = null,
        OemProfileService oem = null)
    {
        _db = db;
        _deviceSerialProvider = deviceSerialProvider;
        _oem = oem;
        var cloud = options?.Value?.Cloud;
        _defaultApiKey = cloud?.DefaultApiKey ?? "pk-terminal-demo";

        // A caller-supplied handler replaces the default one entirely. The default turns off proxy
        // use, so requests go straight to the server address.
        var inner = handler ?? new HttpClientHandler { UseProxy = false };

        // The refresh handler gets lambdas rather than values. It therefore always sees the
        // current ServerUrl and tokens from the database, and any tokens it writes back land in
        // the same config keys that CreateRequest and IsLoggedIn read.
        _http = new HttpClient(new TokenRefreshHandler(
            inner,
            () => ServerUrl,
            () => AuthToken,
            t => AuthToken = t,
            () => RefreshToken,
            t => RefreshToken = t)
        {
            OnSessionExpired = () => SessionExpired?.Invoke(),
        });
        // Applies to each whole request, including body upload. When it expires, HttpClient throws
        // TaskCanceledException, which the call sites report as the timeout cause.
        _http.Timeout = TimeSpan.FromSeconds(cloud?.HttpTimeoutSeconds ?? 30);
    }

    /// <summary>
    /// Joins the base address and path with exactly one slash. For example, a base ending "/svc/"
    /// and the path "/api/v1/health" give ".../svc/api/v1/health". The bearer header is added only
    /// when a token is stored, so the login request also carries any old token.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        // With no server configured, ServerUrl is empty and the result is a bare relative path.
        // HttpRequestMessage then has no absolute address to send to.
        var url = ServerUrl.TrimEnd('/') + "/" + path.TrimStart('/');
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(AuthToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);
        }
        return request;
    }

    /// <summary>
    /// Turns a failed response into a human cause. 401 gets its own message; any other status goes
    /// into the HTTP error template by number, so a 503 is formatted with 503. The batch methods
    /// also use that template with 0 for unexpected exceptions.
    /// </summary>
    private static string HttpCause(HttpResponseMessage resp) =>
        resp.StatusCode == HttpStatusCode.Unauthorized
            ? Errors.Cloud_Cause_Unauthorized
            : string.Format(Errors.Cloud_Cause_HttpError, (int)resp.StatusCode);

    /// <summary>
    /// Pulls the string "error" field out of a JSON error body. A body that is not JSON, a root
    /// that is not an object, a missing field or a non-string value all end in the catch and yield
    /// the fallback. A JSON null value yields the fallback through the ?? instead.
    /// </summary>
    private static string ReadErrorCode(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("error").GetString() ?? fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Posts the credentials and accepts the session only when the reply has a "token" and a "role"
    /// equal to "operator". Tokens are stored only after that check, so a rejected or failed login
    /// leaves any earlier tokens in place. EnsureLoggedInAsync reuses this method for automatic
    /// re-login.
    /// </summary>
    public async Task<Result> LoginAsync(string username, string password)
    {
        try
        {
            var request = CreateRequest(HttpMethod.Post, "/api/v1/auth/login");
            request.Content = JsonContent.Create(new { username, password });
            var resp = await _http.SendAsync(request);
            // Any non-success status, including 401 for bad credentials, is reported with the
            // HttpCause text. The "Login_Failed" code stays the same for all causes.
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_LoginFailed, cause));
                return Result.Fail(string.Format(Errors.Login_Failed, cause), "Login_Failed", null);
            }

            var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            if (doc != null && doc.RootElement.TryGetProperty("token", out var token))
            {
                var role = doc.RootElement.TryGetProperty("role", out var roleEl) ? roleEl.GetString() : null;
                // The comparison is exact and case-sensitive. A missing role becomes null and is
                // reported as "unknown", so a reply with a token but no role is still refused.
                if (role != "operator")
                {
                    var msg = string.Format(Errors.Cloud_RoleRejected, role ?? "unknown");
                    LogMessage?.Invoke(msg);
                    return Result.Fail(msg, "Cloud_RoleRejected", null);
                }
                AuthToken = token.GetString();
                // The refresh token is optional in the reply. When it is absent, the previously
                // stored refresh token is kept alongside the new access token.
                if (doc.RootElement.TryGetProperty("refreshToken", out var refresh))
                {
                    RefreshToken = refresh.GetString();
                }
                _log.Information("云端登录成功（用户 {User}）", username);
                return Result.Ok();
            }

            // Reached when the reply is JSON null or lacks "token". It is treated as a parse
            // failure, not an HTTP failure.
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_LoginFailed, Errors.Cloud_Cause_ParseError));
            return Result.Fail(string.Format(Errors.Login_Failed, Errors.Cloud_Cause_ParseError), "Login_Failed", null);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_LoginFailed, Errors.Cloud_Cause_Network));
            return Result.Fail(string.Format(Errors.Login_Failed, Errors.Cloud_Cause_Network), "Login_Failed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_LoginFailed, Errors.Cloud_Cause_Timeout));
            return Result.Fail(string.Format(Errors.Login_Failed, Errors.Cloud_Cause_Timeout), "Login_Failed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_LoginFailed, Errors.Cloud_Cause_ParseError));
            return Result.Fail(string.Format(Errors.Login_Failed, Errors.Cloud_Cause_ParseError), "Login_Failed", ex);
        }
    }

    /// <summary>
    /// Only clears the stored tokens. It neither contacts the server nor raises SessionExpired; the
    /// stored username and password stay, so the next EnsureLoggedInAsync can log in again on its
    /// own.
    /// </summary>
    public void Logout()
    {
        AuthToken = null;
        RefreshToken = null;
    }

    /// <summary>
    /// Gate used before authenticated calls. It returns at once when a token is stored, refuses
    /// when no server is set, and otherwise tries one login from the stored "cloud_username" and
    /// "cloud_password" config values.
    /// </summary>
    public async Task<bool> EnsureLoggedInAsync()
    {
        if (IsLoggedIn)
            return true;
        if (!IsConfigured)
            return false;

        // Double-checked under the lock: a caller that waited while another caller logged in sees
        // the new token on the second IsLoggedIn test and returns without posting credentials
        // again.
        await _reloginLock.WaitAsync();
        try
        {
            if (IsLoggedIn)
                return true;

            // The username is trimmed and the password is not. Either one empty after that ends
            // the attempt quietly with false, without a request or a LogMessage line.
            var username = (_db.GetConfig("cloud_username") ?? "").Trim();
            var password = _db.GetConfig("cloud_password") ?? "";
            if (username.Length == 0 || password.Length == 0)
                return false;

            var result = await LoginAsync(username, password);
            if (result.IsSuccess)
            {
                _log.Information("会话掉线自动重登成功（用户 {User}）——运行期自愈", username);
                return true;
            }
            _log.Warning("会话掉线自动重登失败（用户 {User}）：{Error}", username, result.Error);
            return false;
        }
        finally
        {
            // Released in finally, so an exception from LoginAsync cannot leave the semaphore held
            // and block every later re-login.
            _reloginLock.Release();
        }
    }

    /// <summary>
    /// Asks the server who the token belongs to. Only an explicit 401 ends the session: tokens are
    /// cleared and SessionExpired is raised. Any other status, a network error or a timeout returns
    /// true, so being offline never logs the user out.
    /// </summary>
    public async Task<bool> ValidateSessionAsync()
    {
        if (!IsLoggedIn)
            return false;
        try
        {
            var request = CreateRequest(HttpMethod.Get, "/api/v1/auth/me");
            var resp = await _http.SendAsync(request);
            if (resp.IsSuccessStatusCode)
                return true;
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                Logout();
                SessionExpired?.Invoke();
                return false;
            }
            // Non-401 failures such as 500 or 403 still count as a valid session. The session is
            // kept and the caller is not told of the error.
            return true;
        }
        catch (HttpRequestException)
        {
            return true;
        }
        catch (TaskCanceledException)
        {
            return true;
        }
    }

    /// <summary>
    /// Asks the server whether this app version is supported. An unparseable local version or a
    /// missing server address gives a default result without any request. Every exception, parse
    /// errors included, is logged at information level and turned into Decode(null, null), so the
    /// check never throws.
    /// </summary>
    public async Task<CompatCheckResult> CheckCompatAsync()
    {
        if (!SemanticVersion.TryParse(AppVersion.Current, out _))
            return new CompatCheckResult();
        if (!IsConfigured)
            return new CompatCheckResult();

        try
        {
            // The version goes in the query string escaped with EscapeDataString, so characters
            // such as "+" in build metadata reach the server intact.
            var request = CreateRequest(HttpMethod.Get, "/api/v1/compat?app_version=" + Uri.EscapeDataString(AppVersion.Current));
            var resp = await _http.SendAsync(request);
            // On a failed status the body is not read; Decode gets only the status code.
            if (!resp.IsSuccessStatusCode)
                return CompatCheckResult.Decode(resp.StatusCode, null);
            var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            return CompatCheckResult.Decode(resp.StatusCode, doc);
        }
        catch (Exception ex)
        {
            _log.Information(ex, "compat 自检 fail-open");
            return CompatCheckResult.Decode(null, null);
        }
    }

    /// <summary>
    /// Reads the site label from the health endpoint without needing a login. Null means no answer:
    /// not configured, a failed status or an exception. An empty string means the server replied
    /// but the body is JSON null or has no "site" field.
    /// </summary>
    public async Task<string> GetSiteTagAsync()
    {
        if (!IsConfigured)
            return null;
        try
        {
            var request = CreateRequest(HttpMethod.Get, "/api/v1/health");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
                return null;
            using var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            if (doc == null || !doc.RootElement.TryGetProperty("site", out var site))
                return "";
            return site.GetString();
        }
        catch (Exception ex)
        {
            _log.Information(ex, "health 站点标识获取失败（仅 UI 提示用）");
            return null;
        }
    }

    /// <summary>
    /// Sends one test record with its concentration rows, read from the database by record.Id at
    /// call time. When the reply carries "id", that value is written back with MarkRecordSynced. A
    /// success status without "id" is still reported as a parse failure, and the record stays
    /// unsynced.
    /// </summary>
    public async Task<Result> UploadRecordAsync(TestRecord record)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result.Fail(string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_UploadRecordFailed", null);
        }
        try
        {
            // This single upload sends record.Status as "status", while the batch upload sends
            // CompletionStatus. Both send the device serial from the provider, which is null when
            // no provider was given.
            var body = new
            {
                sampleId = record.SampleId,
                productKey = record.ProductKey,
                recipeId = record.RecipeId,
                status = record.Status,
                inspectedAt = record.CreatedAt,
                completedAt = record.CompletedAt,
                cloudId = record.CloudId,
                producerTenantId = record.ProducerTenantId,
                deviceSerial = _deviceSerialProvider?.Serial,
                producerName = record.ProducerName,
                productId = record.ProductId,
                productVersionSeq = record.ProductVersionSeq,
                calibrationVersion = record.CalibrationVersion,
                prevHash = record.PrevHash,
                ownHash = record.OwnHash,
                readerId = record.ReaderId,
                readerCounter = record.ReaderCounter,
                imageHash = record.ImageHash,
                seqNonce = record.SeqNonce,
                readerSig = record.ReaderSig,
                detectionId = record.DetectionId,
                lotNo = record.LotNo,
                concentrations = _db.GetConcentrationResults(record.Id).Select(c => new
                {
                    dotIndex = c.DotIndex,
                    gridRow = c.GridRow,
                    gridCol = c.GridCol,
                    signal = c.Signal,
                    concentration = c.Concentration,
                    unit = c.Unit,
                    isAbnormal = c.IsAbnormal,
                }).ToList(),
            };
            var request = CreateRequest(HttpMethod.Post, "/api/v1/records");
            request.Content = JsonContent.Create(body);
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, cause));
                return Result.Fail(string.Format(Errors.Cloud_UploadRecordFailed, cause), "Cloud_UploadRecordFailed", null);
            }

            var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            // JsonElement.ToString gives a string id's text and a number's raw text, so both "abc"
            // and 42 become stored cloud ids ("42" for the number).
            if (doc != null && doc.RootElement.TryGetProperty("id", out var id))
            {
                _db.MarkRecordSynced(record.Id, id.ToString());
                return Result.Ok();
            }

            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, Errors.Cloud_Cause_ParseError));
            return Result.Fail(string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_ParseError), "Cloud_UploadRecordFailed", null);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, Errors.Cloud_Cause_Network));
            return Result.Fail(string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_Network), "Cloud_UploadRecordFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, Errors.Cloud_Cause_Timeout));
            return Result.Fail(string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_Timeout), "Cloud_UploadRecordFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, Errors.Cloud_Cause_ParseError));
            return Result.Fail(string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_ParseError), "Cloud_UploadRecordFailed", ex);
        }
    }

    /// <summary>
    /// Uploads many records in one request and returns a map keyed by ownHash holding each record's
    /// cloud id, status and optional error, as the server reports them. Records are matched by
    /// hash, not by position, so the caller must look up results by OwnHash. A reply without
    /// "results" gives an empty map, still marked as success.
    /// </summary>
    public async Task<Result<Dictionary<string, (string CloudId, string Status, string Error)>>> UploadRecordsBatchAsync(
        List<TestRecord> records,
        Dictionary<int, List<ConcentrationResult>> resultsByRecordId)
    {
        if (!await EnsureLoggedInAsync())
        {
            return Result<Dictionary<string, (string, string, string)>>.Fail(
                string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_UploadRecordFailed", null);
        }
        try
        {
            // Concentration rows come from the caller's dictionary; a record with no entry sends
            // an empty list. A non-finite signal is sent as 0 and a non-finite concentration as
            // null, because the default JSON settings throw when asked to write NaN or Infinity.
            var body = new
            {
                records = records.Select(r => new
                {
                    sampleId = r.SampleId,
                    productKey = r.ProductKey,
                    recipeId = r.RecipeId,
                    status = r.CompletionStatus,
                    inspectedAt = r.CreatedAt,
                    completedAt = r.CompletedAt,
                    cloudId = r.CloudId,
                    producerTenantId = r.ProducerTenantId,
                    deviceSerial = _deviceSerialProvider?.Serial,
                    producerName = r.ProducerName,
                    productId = r.ProductId,
                    productVersionSeq = r.ProductVersionSeq,
                    calibrationVersion = r.CalibrationVersion,
                    prevHash = r.PrevHash,
                    ownHash = r.OwnHash,
                    readerId = r.ReaderId,
                    readerCounter = r.ReaderCounter,
                    imageHash = r.ImageHash,
                    seqNonce = r.SeqNonce,
                    readerSig = r.ReaderSig,
                    detectionId = r.DetectionId,
                    lotNo = r.LotNo,
                    concentrations = (resultsByRecordId.GetValueOrDefault(r.Id) ?? new List<ConcentrationResult>()).Select(c => new
                    {
                        dotIndex = c.DotIndex,
                        gridRow = c.GridRow,
                        gridCol = c.GridCol,
                        signal = double.IsFinite(c.Signal) ? c.Signal : 0d,
                        concentration = c.Concentration.HasValue && double.IsFinite(c.Concentration.Value)
                            ? c.Concentration.Value
                            : (double?)null,
                        unit = c.Unit,
                        isAbnormal = c.IsAbnormal,
                    }).ToList(),
                }).ToList(),
            };
            var request = CreateRequest(HttpMethod.Post, "/api/v1/records/batch");
            request.Content = JsonContent.Create(body);
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, cause));
                return Result<Dictionary<string, (string, string, string)>>.Fail(
                    string.Format(Errors.Cloud_UploadRecordFailed, cause), "Cloud_UploadRecordFailed", null);
            }

            var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            var map = new Dictionary<string, (string, string, string)>();
            // Each item must carry ownHash, id and status as strings. A missing property or a
            // non-string value throws outside the typed catches and ends in the general handler
            // below, so one bad item fails the whole batch result.
            if (doc != null && doc.RootElement.TryGetProperty("results", out var results))
            {
                foreach (var item in results.EnumerateArray())
                {
                    var ownHash = item.GetProperty("ownHash").GetString() ?? "";
                    var id = item.GetProperty("id").GetString() ?? "";
                    var status = item.GetProperty("status").GetString() ?? "";
                    var error = item.TryGetProperty("error", out var err) ? err.GetString() : null;
                    // A repeated ownHash overwrites the earlier entry, so only the last result for
                    // a hash is kept. For example, two items with hash "h1" leave just the second
                    // one's id and status.
                    map[ownHash] = (id, status, error);
                }
            }
            return Result<Dictionary<string, (string, string, string)>>.Ok(map);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, Errors.Cloud_Cause_Network));
            return Result<Dictionary<string, (string, string, string)>>.Fail(
                string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_Network), "Cloud_UploadRecordFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, Errors.Cloud_Cause_Timeout));
            return Result<Dictionary<string, (string, string, string)>>.Fail(
                string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_Timeout), "Cloud_UploadRecordFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadRecordFailed, Errors.Cloud_Cause_ParseError));
            return Result<Dictionary<string, (string, string, string)>>.Fail(
                string.Format(Errors.Cloud_UploadRecordFailed, Errors.Cloud_Cause_ParseError), "Cloud_UploadRecordFailed", ex);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "UploadRecordsBatchAsync 未预期异常");
            return Result<Dictionary<string, (string, string, string)>>.Fail(
                string.Format(Errors.Cloud_UploadRecordFailed, string.Format(Errors.Cloud_Cause_HttpError, 0)), "Cloud_UploadRecordFailed", ex);
        }
    }

    /// <summary>
    /// Uploads telemetry events in one request and returns, per eventId, whether the server
    /// accepted it. Events missing from the reply are simply absent from the map, and the caller
    /// decides what that means.
    /// </summary>
    public async Task<Result<Dictionary<string, bool>>> UploadTelemetryBatchAsync(List<TelemetryEventEntity> events)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadTelemetryFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<Dictionary<string, bool>>.Fail(
                string.Format(Errors.Cloud_UploadTelemetryFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_UploadTelemetryFailed", null);
        }
        try
        {
            // Stored DataJson and ErrorJson are parsed so they are embedded as JSON objects rather
            // than escaped strings. Blank data becomes "{}", empty error text becomes null, and
            // malformed text in either throws JsonException, which fails the whole batch as a
            // parse error before anything is sent.
            var body = new
            {
                events = events.Select(e => new
                {
                    eventId = e.EventId,
                    contentHash = e.ContentHash,
                    deviceSerial = e.DeviceSerial,
                    appVersion = e.AppVersion,
                    eventType = e.EventType,
                    timestamp = e.Timestamp,
                    data = JsonDocument.Parse(string.IsNullOrWhiteSpace(e.DataJson) ? "{}" : e.DataJson).RootElement,
                    error = string.IsNullOrEmpty(e.ErrorJson)
                        ? (JsonElement?)null
                        : JsonDocument.Parse(e.ErrorJson).RootElement,
                }).ToList(),
            };
            var request = CreateRequest(HttpMethod.Post, "/api/v1/telemetry/batch");
            request.Content = JsonContent.Create(body);
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadTelemetryFailed, cause));
                return Result<Dictionary<string, bool>>.Fail(
                    string.Format(Errors.Cloud_UploadTelemetryFailed, cause), "Cloud_UploadTelemetryFailed", null);
            }

            var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            var map = new Dictionary<string, bool>();
            if (doc != null && doc.RootElement.TryGetProperty("results", out var results))
            {
                // Each item needs a string eventId and a boolean accepted. Any other shape throws
                // to the general catch; a repeated eventId keeps the last value.
                foreach (var item in results.EnumerateArray())
                {
                    var eventId = item.GetProperty("eventId").GetString() ?? "";
                    map[eventId] = item.GetProperty("accepted").GetBoolean();
                }
            }
            return Result<Dictionary<string, bool>>.Ok(map);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadTelemetryFailed, Errors.Cloud_Cause_Network));
            return Result<Dictionary<string, bool>>.Fail(
                string.Format(Errors.Cloud_UploadTelemetryFailed, Errors.Cloud_Cause_Network), "Cloud_UploadTelemetryFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadTelemetryFailed, Errors.Cloud_Cause_Timeout));
            return Result<Dictionary<string, bool>>.Fail(
                string.Format(Errors.Cloud_UploadTelemetryFailed, Errors.Cloud_Cause_Timeout), "Cloud_UploadTelemetryFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadTelemetryFailed, Errors.Cloud_Cause_ParseError));
            return Result<Dictionary<string, bool>>.Fail(
                string.Format(Errors.Cloud_UploadTelemetryFailed, Errors.Cloud_Cause_ParseError), "Cloud_UploadTelemetryFailed", ex);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "UploadTelemetryBatchAsync 未预期异常");
            return Result<Dictionary<string, bool>>.Fail(
                string.Format(Errors.Cloud_UploadTelemetryFailed, string.Format(Errors.Cloud_Cause_HttpError, 0)), "Cloud_UploadTelemetryFailed", ex);
        }
    }

    /// <summary>
    /// Streams one file as the multipart part "file", named after the file. The returned "url" is
    /// stored with MarkImageSynced. A missing or unreadable file raises an IOException subtype,
    /// such as FileNotFoundException, which is reported with its own message.
    /// </summary>
    public async Task<Result> UploadImageAsync(int imageId, string filePath)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result.Fail(string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_UploadImageFailed", null);
        }
        try
        {
            using var content = new MultipartFormDataContent();
            // await using keeps the file open until the request completes and closes it on every
            // exit path, including exceptions from SendAsync.
            await using var fileStream = File.OpenRead(filePath);
            content.Add(new StreamContent(fileStream), "file", Path.GetFileName(filePath));
            var request = CreateRequest(HttpMethod.Post, "/api/v1/images");
            request.Content = content;
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, cause));
                return Result.Fail(string.Format(Errors.Cloud_UploadImageFailed, cause), "Cloud_UploadImageFailed", null);
            }

            var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            if (doc != null && doc.RootElement.TryGetProperty("url", out var url))
            {
                _db.MarkImageSynced(imageId, url.GetString());
                return Result.Ok();
            }

            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_ParseError));
            return Result.Fail(string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_ParseError), "Cloud_UploadImageFailed", null);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_Network));
            return Result.Fail(string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_Network), "Cloud_UploadImageFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_Timeout));
            return Result.Fail(string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_Timeout), "Cloud_UploadImageFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_ParseError));
            return Result.Fail(string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_ParseError), "Cloud_UploadImageFailed", ex);
        }
        catch (IOException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, ex.Message));
            return Result.Fail(string.Format(Errors.Cloud_UploadImageFailed, ex.Message), "Cloud_UploadImageFailed", ex);
        }
    }

    /// <summary>
    /// Sends several files in one multipart request, each as a part named "file", and maps the
    /// returned urls back to the caller's image ids by position in the list. record_id is added
    /// only when recordId is positive, so the default 0 leaves it out.
    /// </summary>
    public async Task<Result<Dictionary<int, string>>> UploadImagesBatchAsync(List<(int, string)> images, int recordId = 0)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<Dictionary<int, string>>.Fail(
                string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_UploadImageFailed", null);
        }

        // Declared outside the try so the finally block can close every file opened so far, even
        // when opening a later file throws partway through the loop.
        List<FileStream> streams = null;
        try
        {
            using var content = new MultipartFormDataContent();
            streams = new List<FileStream>();
            foreach (var image in images)
            {
                var stream = File.OpenRead(image.Item2);
                streams.Add(stream);
                content.Add(new StreamContent(stream), "file", Path.GetFileName(image.Item2));
            }
            if (recordId > 0)
            {
                content.Add(new StringContent(recordId.ToString()), "record_id");
            }

            var request = CreateRequest(HttpMethod.Post, "/api/v1/images/batch");
            request.Content = content;
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                var status = (int)resp.StatusCode;
                // On failure the response body is read and logged at warning level with the
                // status. The failed Result itself carries only the HttpCause text.
                var responseBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                _log.Warning("UploadImagesBatchAsync HTTP {Status}: {Body}", status, responseBody);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, cause));
                return Result<Dictionary<int, string>>.Fail(
                    string.Format(Errors.Cloud_UploadImageFailed, cause), "Cloud_UploadImageFailed", null);
            }

            var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            var map = new Dictionary<int, string>();
            if (doc != null && doc.RootElement.TryGetProperty("results", out var results))
            {
                // Pairing is by order: result 0 goes to images[0], result 1 to images[1]. For
                // images [(7, a), (9, b)] and two results the map is {7: url0, 9: url1}. Extra
                // results beyond the image count are dropped, and missing ones leave those ids out
                // of the map.
                int index = 0;
                foreach (var item in results.EnumerateArray())
                {
                    var url = item.GetProperty("url").GetString() ?? "";
                    if (index < images.Count)
                    {
                        map[images[index].Item1] = url;
                    }
                    index++;
                }
            }
            return Result<Dictionary<int, string>>.Ok(map);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_Network));
            return Result<Dictionary<int, string>>.Fail(
                string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_Network), "Cloud_UploadImageFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_Timeout));
            return Result<Dictionary<int, string>>.Fail(
                string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_Timeout), "Cloud_UploadImageFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_UploadImageFailed, Errors.Cloud_Cause_ParseError));
            return Result<Dictionary<int, string>>.Fail(
                string.Format(Errors.Cloud_UploadImageFailed, Errors.Cloud_Cause_ParseError), "Cloud_UploadImageFailed", ex);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "UploadImagesBatchAsync 未预期异常");
            return Result<Dictionary<int, string>>.Fail(
                string.Format(Errors.Cloud_UploadImageFailed, string.Format(Errors.Cloud_Cause_HttpError, 0)), "Cloud_UploadImageFailed", ex);
        }
        finally
        {
            if (streams != null)
            {
                foreach (var stream in streams)
                {
                    stream.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Returns every product the account can see. A JSON null body becomes an empty list, so an
    /// empty success does not tell "no products" apart from a null reply.
    /// </summary>
    public async Task<Result<List<CachedProduct>>> ListProductsAsync()
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<List<CachedProduct>>.Fail(
                string.Format(Errors.Cloud_ListProductsFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_ListProductsFailed", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, "/api/v1/products");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, cause));
                return Result<List<CachedProduct>>.Fail(
                    string.Format(Errors.Cloud_ListProductsFailed, cause), "Cloud_ListProductsFailed", null);
            }
            var products = await resp.Content.ReadFromJsonAsync<List<CachedProduct>>(_jsonOpts);
            return Result<List<CachedProduct>>.Ok(products ?? new List<CachedProduct>());
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_Network));
            return Result<List<CachedProduct>>.Fail(
                string.Format(Errors.Cloud_ListProductsFailed, Errors.Cloud_Cause_Network), "Cloud_ListProductsFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_Timeout));
            return Result<List<CachedProduct>>.Fail(
                string.Format(Errors.Cloud_ListProductsFailed, Errors.Cloud_Cause_Timeout), "Cloud_ListProductsFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_ParseError));
            return Result<List<CachedProduct>>.Fail(
                string.Format(Errors.Cloud_ListProductsFailed, Errors.Cloud_Cause_ParseError), "Cloud_ListProductsFailed", ex);
        }
    }

    /// <summary>
    /// Lists the products bound to this device's serial. Unlike most calls here, its failures carry
    /// bare codes rather than formatted messages: the NotLoggedIn, NotConfigured, Network, Timeout
    /// and ParseError cause keys, "Cloud_ListProductsFailed", or the server's own error code on
    /// 403.
    /// </summary>
    public async Task<Result<DeviceProductsResponse>> ListProductsForDeviceAsync()
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<DeviceProductsResponse>.Fail("Cloud_Cause_NotLoggedIn", null);
        }
        // Checked after the login gate, so a terminal with no serial can still trigger an
        // automatic login before it fails as not configured.
        var serial = _deviceSerialProvider?.Serial;
        if (string.IsNullOrWhiteSpace(serial))
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_NotConfigured));
            return Result<DeviceProductsResponse>.Fail("Cloud_Cause_NotConfigured", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, "/api/v1/devices/" + Uri.EscapeDataString(serial) + "/products");
            var resp = await _http.SendAsync(request);
            // 403 is read before the general status check so the server's error code, or
            // "device_unknown" when the body has none, reaches the caller instead of a generic
            // HTTP cause.
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                var code = ReadErrorCode(await resp.Content.ReadAsStringAsync(), "device_unknown");
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, code));
                return Result<DeviceProductsResponse>.Fail(code, null);
            }
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, cause));
                return Result<DeviceProductsResponse>.Fail("Cloud_ListProductsFailed", null);
            }
            var data = await resp.Content.ReadFromJsonAsync<DeviceProductsResponse>(_jsonOpts);
            if (data == null)
            {
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_ParseError));
                return Result<DeviceProductsResponse>.Fail("Cloud_Cause_ParseError", null);
            }
            return Result<DeviceProductsResponse>.Ok(data);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_Network));
            return Result<DeviceProductsResponse>.Fail("Cloud_Cause_Network", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_Timeout));
            return Result<DeviceProductsResponse>.Fail("Cloud_Cause_Timeout", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProductsFailed, Errors.Cloud_Cause_ParseError));
            return Result<DeviceProductsResponse>.Fail("Cloud_Cause_ParseError", ex);
        }
    }

    /// <summary>
    /// Fetches one product by id. The id from the request path overwrites whatever the body held,
    /// so the returned product always matches productId.
    /// </summary>
    public async Task<Result<CachedProduct>> GetProductDetailAsync(int productId)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetProductFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<CachedProduct>.Fail(
                string.Format(Errors.Cloud_GetProductFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_GetProductFailed", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, $"/api/v1/products/{productId}");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetProductFailed, cause));
                return Result<CachedProduct>.Fail(
                    string.Format(Errors.Cloud_GetProductFailed, cause), "Cloud_GetProductFailed", null);
            }
            var product = await resp.Content.ReadFromJsonAsync<CachedProduct>(_jsonOpts);
            if (product == null)
            {
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetProductFailed, Errors.Cloud_Cause_ParseError));
                return Result<CachedProduct>.Fail(
                    string.Format(Errors.Cloud_GetProductFailed, Errors.Cloud_Cause_ParseError), "Cloud_GetProductFailed", null);
            }
            product.Id = productId;
            return Result<CachedProduct>.Ok(product);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetProductFailed, Errors.Cloud_Cause_Network));
            return Result<CachedProduct>.Fail(
                string.Format(Errors.Cloud_GetProductFailed, Errors.Cloud_Cause_Network), "Cloud_GetProductFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetProductFailed, Errors.Cloud_Cause_Timeout));
            return Result<CachedProduct>.Fail(
                string.Format(Errors.Cloud_GetProductFailed, Errors.Cloud_Cause_Timeout), "Cloud_GetProductFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetProductFailed, Errors.Cloud_Cause_ParseError));
            return Result<CachedProduct>.Fail(
                string.Format(Errors.Cloud_GetProductFailed, Errors.Cloud_Cause_ParseError), "Cloud_GetProductFailed", ex);
        }
    }

    /// <summary>
    /// Lists producers authorized for this account; a JSON null body becomes an empty list, as in
    /// ListProductsAsync.
    /// </summary>
    public async Task<Result<List<AuthorizedProducer>>> GetProducersAsync()
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProducersFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<List<AuthorizedProducer>>.Fail(
                string.Format(Errors.Cloud_ListProducersFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_ListProducersFailed", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, "/api/v1/producers");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProducersFailed, cause));
                return Result<List<AuthorizedProducer>>.Fail(
                    string.Format(Errors.Cloud_ListProducersFailed, cause), "Cloud_ListProducersFailed", null);
            }
            var producers = await resp.Content.ReadFromJsonAsync<List<AuthorizedProducer>>(_jsonOpts);
            return Result<List<AuthorizedProducer>>.Ok(producers ?? new List<AuthorizedProducer>());
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProducersFailed, Errors.Cloud_Cause_Network));
            return Result<List<AuthorizedProducer>>.Fail(
                string.Format(Errors.Cloud_ListProducersFailed, Errors.Cloud_Cause_Network), "Cloud_ListProducersFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProducersFailed, Errors.Cloud_Cause_Timeout));
            return Result<List<AuthorizedProducer>>.Fail(
                string.Format(Errors.Cloud_ListProducersFailed, Errors.Cloud_Cause_Timeout), "Cloud_ListProducersFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListProducersFailed, Errors.Cloud_Cause_ParseError));
            return Result<List<AuthorizedProducer>>.Fail(
                string.Format(Errors.Cloud_ListProducersFailed, Errors.Cloud_Cause_ParseError), "Cloud_ListProducersFailed", ex);
        }
    }

    /// <summary>
    /// Returns the response body as raw text with no parsing, or null for not logged in, a failed
    /// status, a network error or a timeout. The caller cannot tell these apart except through the
    /// warning log.
    /// </summary>
    public async Task<string> GetProducerPublicKeyAsync(int producerId)
    {
        if (!await EnsureLoggedInAsync())
        {
            _log.Warning("GetProducerPublicKeyAsync 未登录，返 null");
            return null;
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, $"/api/v1/calibration/pubkey/{producerId}");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Warning("GetProducerPublicKeyAsync {Id} → {Status}", producerId, (int)resp.StatusCode);
                return null;
            }
            return await resp.Content.ReadAsStringAsync();
        }
        catch (HttpRequestException ex)
        {
            _log.Warning(ex, "GetProducerPublicKeyAsync {Id} 网络失败", producerId);
            return null;
        }
        catch (TaskCanceledException)
        {
            _log.Warning("GetProducerPublicKeyAsync {Id} 超时", producerId);
            return null;
        }
    }

    /// <summary>
    /// Like the public key fetch but typed: null for every failure, including a body that does not
    /// match ProducerKeyManifestResp. A JSON null body also yields null.
    /// </summary>
    public async Task<ProducerKeyManifestResp> GetProducerKeyManifestAsync()
    {
        if (!await EnsureLoggedInAsync())
        {
            _log.Warning("GetProducerKeyManifestAsync 未登录，返 null");
            return null;
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, "/api/v1/calibration/producer-pubkey-manifest");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Warning("GetProducerKeyManifestAsync → {Status}", (int)resp.StatusCode);
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<ProducerKeyManifestResp>(_jsonOpts);
        }
        catch (HttpRequestException ex)
        {
            _log.Warning(ex, "GetProducerKeyManifestAsync 网络失败");
            return null;
        }
        catch (TaskCanceledException)
        {
            _log.Warning("GetProducerKeyManifestAsync 超时");
            return null;
        }
        catch (JsonException ex)
        {
            _log.Warning(ex, "GetProducerKeyManifestAsync 解析失败");
            return null;
        }
    }

    /// <summary>
    /// Posts caller-built heartbeat JSON verbatim. Failures are logged only at debug level and
    /// returned as a failed Result; any exception, whatever its kind, is reported with the network
    /// cause.
    /// </summary>
    public async Task<Result> PushReaderHeartbeatAsync(string deviceSerial, string heartbeatJson)
    {
        if (!await EnsureLoggedInAsync())
        {
            return Result.Fail(Errors.Cloud_Cause_NotLoggedIn, "Cloud_Cause_NotLoggedIn", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Post, "/api/v1/readers/" + Uri.EscapeDataString(deviceSerial) + "/heartbeat");
            // The string is sent as is, with no validation, so malformed JSON goes out unchanged
            // and is left for the server to reject.
            request.Content = new StringContent(heartbeatJson, Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Debug("PushReaderHeartbeatAsync {Serial} → {Status}（监控 best-effort，不阻断）", deviceSerial, (int)resp.StatusCode);
                return Result.Fail(string.Format(Errors.Cloud_Cause_HttpError, (int)resp.StatusCode), "Cloud_Cause_HttpError", null);
            }
            return Result.Ok();
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "PushReaderHeartbeatAsync {Serial} 失败（监控 best-effort）", deviceSerial);
            return Result.Fail(Errors.Cloud_Cause_Network, "Cloud_Cause_Network", ex);
        }
    }

    /// <summary>
    /// Asks the server for a reader lease and returns the lease and its signature as a pair. The
    /// lease is kept as raw JSON text via GetRawText, not re-serialized, so the returned characters
    /// are exactly those the server sent next to "sig". A null "sig" becomes an empty string.
    /// </summary>
    public async Task<Result<(string signedPayload, string signature)>> FetchReaderLeaseAsync(string deviceSerial)
    {
        if (!await EnsureLoggedInAsync())
        {
            return Result<(string, string)>.Fail(Errors.Cloud_Cause_NotLoggedIn, "Cloud_Cause_NotLoggedIn", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Post, "/api/v1/readers/" + Uri.EscapeDataString(deviceSerial) + "/lease");
            // The lease request posts an empty JSON object as its body.
            request.Content = JsonContent.Create(new { });
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                _log.Warning("FetchReaderLeaseAsync {Serial} → {Status}", deviceSerial, (int)resp.StatusCode);
                return Result<(string, string)>.Fail(cause, "Cloud_Cause_HttpError", null);
            }
            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
            var lease = doc.RootElement.GetProperty("lease").GetRawText();
            var sig = doc.RootElement.GetProperty("sig").GetString() ?? "";
            return Result<(string, string)>.Ok((lease, sig));
        }
        catch (HttpRequestException ex)
        {
            _log.Warning(ex, "FetchReaderLeaseAsync {Serial} 网络失败", deviceSerial);
            return Result<(string, string)>.Fail(Errors.Cloud_Cause_Network, "Cloud_Cause_Network", ex);
        }
        catch (TaskCanceledException)
        {
            _log.Warning("FetchReaderLeaseAsync {Serial} 超时", deviceSerial);
            return Result<(string, string)>.Fail(Errors.Cloud_Cause_Timeout, "Cloud_Cause_Timeout", null);
        }
        catch (JsonException ex)
        {
            _log.Warning(ex, "FetchReaderLeaseAsync {Serial} 解析失败", deviceSerial);
            return Result<(string, string)>.Fail(Errors.Cloud_Cause_ParseError, "Cloud_Cause_ParseError", ex);
        }
    }

    /// <summary>
    /// Fire-and-forget variant of the heartbeat for counter, nonce and signature, sent to the same
    /// path as PushReaderHeartbeatAsync. It returns nothing; not being logged in, failed statuses
    /// and exceptions are only written to the warning log.
    /// </summary>
    public async Task PostReaderHeartbeatAsync(string deviceSerial, long counter, long seqNonce, string sig)
    {
        if (!await EnsureLoggedInAsync())
        {
            _log.Warning("PostReaderHeartbeatAsync 未登录，跳过");
            return;
        }
        try
        {
            var request = CreateRequest(HttpMethod.Post, "/api/v1/readers/" + Uri.EscapeDataString(deviceSerial) + "/heartbeat");
            request.Content = JsonContent.Create(new { counter, seqNonce, sig });
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Warning("PostReaderHeartbeatAsync {Serial} → {Status}", deviceSerial, (int)resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "PostReaderHeartbeatAsync {Serial} 失败（静默吞）", deviceSerial);
        }
    }

    /// <summary>
    /// Posts usage logs and returns the server's license sync reply. A null list is sent as an
    /// empty array, so the call can be used just to fetch the current license state.
    /// </summary>
    public async Task<Result<LicenseSyncResp>> SyncUsageAsync(List<UsageLogReq> logs)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_SyncUsageFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<LicenseSyncResp>.Fail(
                string.Format(Errors.Cloud_SyncUsageFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_SyncUsageFailed", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Post, "/api/v1/license/sync");
            request.Content = JsonContent.Create(new { logs = logs ?? new List<UsageLogReq>() });
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_SyncUsageFailed, cause));
                return Result<LicenseSyncResp>.Fail(
                    string.Format(Errors.Cloud_SyncUsageFailed, cause), "Cloud_SyncUsageFailed", null);
            }
            // Uses fresh case-insensitive options rather than _jsonOpts, so numbers sent as
            // strings in this reply fail to bind and throw JsonException.
            var data = await resp.Content.ReadFromJsonAsync<LicenseSyncResp>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (data == null)
            {
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_SyncUsageFailed, Errors.Cloud_Cause_ParseError));
                return Result<LicenseSyncResp>.Fail(
                    string.Format(Errors.Cloud_SyncUsageFailed, Errors.Cloud_Cause_ParseError), "Cloud_SyncUsageFailed", null);
            }
            return Result<LicenseSyncResp>.Ok(data);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_SyncUsageFailed, Errors.Cloud_Cause_Network));
            return Result<LicenseSyncResp>.Fail(
                string.Format(Errors.Cloud_SyncUsageFailed, Errors.Cloud_Cause_Network), "Cloud_SyncUsageFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_SyncUsageFailed, Errors.Cloud_Cause_Timeout));
            return Result<LicenseSyncResp>.Fail(
                string.Format(Errors.Cloud_SyncUsageFailed, Errors.Cloud_Cause_Timeout), "Cloud_SyncUsageFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_SyncUsageFailed, Errors.Cloud_Cause_ParseError));
            return Result<LicenseSyncResp>.Fail(
                string.Format(Errors.Cloud_SyncUsageFailed, Errors.Cloud_Cause_ParseError), "Cloud_SyncUsageFailed", ex);
        }
    }

    /// <summary>
    /// Registers the device serial and public key, with an optional claim token sent as JSON null
    /// when absent. Only a bool comes back; the failure's status and response body, or the
    /// exception message, go out through LogMessage.
    /// </summary>
    public async Task<bool> RegisterDeviceAsync(string deviceSerial, string publicKeyPem, string claimToken = null)
    {
        if (!await EnsureLoggedInAsync())
            return false;
        try
        {
            var request = CreateRequest(HttpMethod.Post, "/api/v1/devices/register");
            request.Content = JsonContent.Create(new { deviceSerial, publicKeyPem, claimToken });
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_RegisterDeviceError, $"HTTP {(int)resp.StatusCode} {body}"));
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_RegisterDeviceError, ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Exchanges an activation code and machine nonce for device data. A 400 carries the server's
    /// error code, with "activation_failed" as fallback, for the caller to show. A success reply is
    /// accepted only when it names a DeviceSerial.
    /// </summary>
    public async Task<Result<DeviceActivateResponse>> ActivateDeviceAsync(string activationCode, string machineNonce)
    {
        if (!await EnsureLoggedInAsync())
        {
            return Result<DeviceActivateResponse>.Fail("Cloud_Cause_NotLoggedIn", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Post, "/api/v1/devices/activate");
            request.Content = JsonContent.Create(new { activationCode, machineNonce });
            var resp = await _http.SendAsync(request);
            // 400 is read before the general failure branch. Other failed statuses give the
            // HttpCause text with the "Cloud_Cause_HttpError" code.
            if (resp.StatusCode == HttpStatusCode.BadRequest)
            {
                var code = ReadErrorCode(await resp.Content.ReadAsStringAsync(), "activation_failed");
                LogMessage?.Invoke("激活失败: " + code);
                return Result<DeviceActivateResponse>.Fail(code, null);
            }
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke("激活失败: " + cause);
                return Result<DeviceActivateResponse>.Fail(cause, "Cloud_Cause_HttpError", null);
            }
            var data = await resp.Content.ReadFromJsonAsync<DeviceActivateResponse>();
            if (data == null || string.IsNullOrEmpty(data.DeviceSerial))
            {
                LogMessage?.Invoke("激活失败: " + Errors.Cloud_Cause_ParseError);
                return Result<DeviceActivateResponse>.Fail(Errors.Cloud_Cause_ParseError, "Cloud_Cause_ParseError", null);
            }
            return Result<DeviceActivateResponse>.Ok(data);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke("激活失败: " + Errors.Cloud_Cause_Network);
            return Result<DeviceActivateResponse>.Fail("Cloud_Cause_Network", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke("激活失败: " + Errors.Cloud_Cause_Timeout);
            return Result<DeviceActivateResponse>.Fail("Cloud_Cause_Timeout", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke("激活失败: " + Errors.Cloud_Cause_ParseError);
            return Result<DeviceActivateResponse>.Fail("Cloud_Cause_ParseError", ex);
        }
    }

    /// <summary>
    /// Looks up the newest app version without needing a login. Not configured, 404, any other
    /// failed status, network errors, timeouts and bad JSON all return null, so callers treat null
    /// as "no update information".
    /// </summary>
    public async Task<AppVersionInfo> GetLatestVersionAsync()
    {
        if (!IsConfigured)
            return null;
        try
        {
            var request = CreateRequest(HttpMethod.Get, "/api/v1/app-version/latest");
            var resp = await _http.SendAsync(request);
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return null;
            if (!resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadFromJsonAsync<AppVersionInfo>();
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches one lot by product id and lot number. The lot number is escaped into the path, so a
    /// value with "/" stays a single path segment. Failures carry bare codes like
    /// ListProductsForDeviceAsync.
    /// </summary>
    public async Task<Result<LotPullResp>> GetLotAsync(int productId, string lotNo)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<LotPullResp>.Fail("Cloud_Cause_NotLoggedIn", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, $"/api/v1/lots/{productId}/{Uri.EscapeDataString(lotNo)}");
            var resp = await _http.SendAsync(request);
            // 404, 400 and 403 return the server's error code, or "lot_unknown" when the body has
            // none, so the caller can tell an unknown or refused lot from a transport failure.
            if (resp.StatusCode == HttpStatusCode.NotFound
                || resp.StatusCode == HttpStatusCode.BadRequest
                || resp.StatusCode == HttpStatusCode.Forbidden)
            {
                var code = ReadErrorCode(await resp.Content.ReadAsStringAsync(), "lot_unknown");
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, code));
                return Result<LotPullResp>.Fail(code, null);
            }
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, cause));
                return Result<LotPullResp>.Fail("Cloud_Cause_HttpError", null);
            }
            var lot = await resp.Content.ReadFromJsonAsync<LotPullResp>(_jsonOpts);
            if (lot == null)
            {
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_ParseError));
                return Result<LotPullResp>.Fail("Cloud_Cause_ParseError", null);
            }
            return Result<LotPullResp>.Ok(lot);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_Network));
            return Result<LotPullResp>.Fail("Cloud_Cause_Network", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_Timeout));
            return Result<LotPullResp>.Fail("Cloud_Cause_Timeout", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_ParseError));
            return Result<LotPullResp>.Fail("Cloud_Cause_ParseError", ex);
        }
    }

    /// <summary>
    /// Lists all lots of a product. Unlike ListProductsAsync, a JSON null body is a parse failure,
    /// not an empty list. 404 and 403 surface the server's error code, as in GetLotAsync.
    /// </summary>
    public async Task<Result<List<LotPullResp>>> ListLotsForProductAsync(int productId)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<List<LotPullResp>>.Fail("Cloud_Cause_NotLoggedIn", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, $"/api/v1/products/{productId}/lots");
            var resp = await _http.SendAsync(request);
            if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.Forbidden)
            {
                var code = ReadErrorCode(await resp.Content.ReadAsStringAsync(), "lot_unknown");
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, code));
                return Result<List<LotPullResp>>.Fail(code, null);
            }
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, cause));
                return Result<List<LotPullResp>>.Fail("Cloud_Cause_HttpError", null);
            }
            var lots = await resp.Content.ReadFromJsonAsync<List<LotPullResp>>(_jsonOpts);
            if (lots == null)
            {
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_ParseError));
                return Result<List<LotPullResp>>.Fail("Cloud_Cause_ParseError", null);
            }
            return Result<List<LotPullResp>>.Ok(lots);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_Network));
            return Result<List<LotPullResp>>.Fail("Cloud_Cause_Network", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_Timeout));
            return Result<List<LotPullResp>>.Fail("Cloud_Cause_Timeout", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_GetLotFailed, Errors.Cloud_Cause_ParseError));
            return Result<List<LotPullResp>>.Fail("Cloud_Cause_ParseError", ex);
        }
    }

    /// <summary>
    /// Asks the server for the current status of each lot id and returns lotId to status. A null
    /// array is sent as empty. Parsing is lenient: a missing or non-array "results", or items
    /// without an int "lotId" or a "status", are skipped rather than failing the call.
    /// </summary>
    public async Task<Result<Dictionary<int, string>>> ValidateLotsAsync(int[] lotIds)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ValidateLotFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<Dictionary<int, string>>.Fail("Cloud_Cause_NotLoggedIn", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Post, "/api/v1/lots/validate");
            request.Content = JsonContent.Create(new { lotIds = lotIds ?? Array.Empty<int>() });
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ValidateLotFailed, cause));
                return Result<Dictionary<int, string>>.Fail("Cloud_Cause_HttpError", null);
            }
            using var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>(_jsonOpts);
            var map = new Dictionary<int, string>();
            if (doc != null
                && doc.RootElement.TryGetProperty("results", out var results)
                && results.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in results.EnumerateArray())
                {
                    if (item.TryGetProperty("lotId", out var lotIdEl)
                        && lotIdEl.TryGetInt32(out var lotId)
                        && item.TryGetProperty("status", out var status))
                    {
                        // A status that is JSON null is recorded as "active". For example,
                        // {"lotId": 5, "status": null} yields map[5] = "active", while an item
                        // with no "status" field is left out of the map.
                        map[lotId] = status.GetString() ?? "active";
                    }
                }
            }
            return Result<Dictionary<int, string>>.Ok(map);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ValidateLotFailed, Errors.Cloud_Cause_Network));
            return Result<Dictionary<int, string>>.Fail("Cloud_Cause_Network", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ValidateLotFailed, Errors.Cloud_Cause_Timeout));
            return Result<Dictionary<int, string>>.Fail("Cloud_Cause_Timeout", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ValidateLotFailed, Errors.Cloud_Cause_ParseError));
            return Result<Dictionary<int, string>>.Fail("Cloud_Cause_ParseError", ex);
        }
    }

    /// <summary>
    /// Lists downloadable algorithm packages. Unlike the other calls, not being logged in, a failed
    /// status and a timeout return a failure without any LogMessage line; only network and JSON
    /// errors are announced, with the exception's own message.
    /// </summary>
    public async Task<Result<List<CloudAlgorithmPackageInfo>>> ListAlgorithmPackagesAsync()
    {
        if (!await EnsureLoggedInAsync())
        {
            return Result<List<CloudAlgorithmPackageInfo>>.Fail(
                string.Format(Errors.Cloud_ListAlgoPkgFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_ListAlgoPkgFailed", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, "/api/v1/algorithm-packages");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                return Result<List<CloudAlgorithmPackageInfo>>.Fail(
                    string.Format(Errors.Cloud_ListAlgoPkgFailed, cause), "Cloud_ListAlgoPkgFailed", null);
            }
            var packages = await resp.Content.ReadFromJsonAsync<List<CloudAlgorithmPackageInfo>>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return Result<List<CloudAlgorithmPackageInfo>>.Ok(packages ?? new List<CloudAlgorithmPackageInfo>());
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListAlgoPkgError, ex.Message));
            return Result<List<CloudAlgorithmPackageInfo>>.Fail(
                string.Format(Errors.Cloud_ListAlgoPkgFailed, Errors.Cloud_Cause_Network), "Cloud_ListAlgoPkgFailed", ex);
        }
        catch (TaskCanceledException)
        {
            return Result<List<CloudAlgorithmPackageInfo>>.Fail(
                string.Format(Errors.Cloud_ListAlgoPkgFailed, Errors.Cloud_Cause_Timeout), "Cloud_ListAlgoPkgFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_ListAlgoPkgError, ex.Message));
            return Result<List<CloudAlgorithmPackageInfo>>.Fail(
                string.Format(Errors.Cloud_ListAlgoPkgFailed, Errors.Cloud_Cause_ParseError), "Cloud_ListAlgoPkgFailed", ex);
        }
    }

    /// <summary>
    /// Downloads one algorithm package by id and deserializes it whole from the response. A JSON
    /// null body is a parse failure. Network and JSON errors are logged with the exception message,
    /// while other failures use the cause text.
    /// </summary>
    public async Task<Result<AlgorithmPackage>> DownloadAlgorithmPackageAsync(int id)
    {
        if (!await EnsureLoggedInAsync())
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_DownloadAlgoPkgFailed, Errors.Cloud_Cause_NotLoggedIn));
            return Result<AlgorithmPackage>.Fail(
                string.Format(Errors.Cloud_DownloadAlgoPkgFailed, Errors.Cloud_Cause_NotLoggedIn), "Cloud_DownloadAlgoPkgFailed", null);
        }
        try
        {
            var request = CreateRequest(HttpMethod.Get, $"/api/v1/algorithm-packages/{id}");
            var resp = await _http.SendAsync(request);
            if (!resp.IsSuccessStatusCode)
            {
                var cause = HttpCause(resp);
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_DownloadAlgoPkgFailed, cause));
                return Result<AlgorithmPackage>.Fail(
                    string.Format(Errors.Cloud_DownloadAlgoPkgFailed, cause), "Cloud_DownloadAlgoPkgFailed", null);
            }
            var package = await resp.Content.ReadFromJsonAsync<AlgorithmPackage>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (package == null)
            {
                LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_DownloadAlgoPkgFailed, Errors.Cloud_Cause_ParseError));
                return Result<AlgorithmPackage>.Fail(
                    string.Format(Errors.Cloud_DownloadAlgoPkgFailed, Errors.Cloud_Cause_ParseError), "Cloud_DownloadAlgoPkgFailed", null);
            }
            return Result<AlgorithmPackage>.Ok(package);
        }
        catch (HttpRequestException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_DownloadAlgoPkgError, ex.Message));
            return Result<AlgorithmPackage>.Fail(
                string.Format(Errors.Cloud_DownloadAlgoPkgFailed, Errors.Cloud_Cause_Network), "Cloud_DownloadAlgoPkgFailed", ex);
        }
        catch (TaskCanceledException)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_DownloadAlgoPkgFailed, Errors.Cloud_Cause_Timeout));
            return Result<AlgorithmPackage>.Fail(
                string.Format(Errors.Cloud_DownloadAlgoPkgFailed, Errors.Cloud_Cause_Timeout), "Cloud_DownloadAlgoPkgFailed", null);
        }
        catch (JsonException ex)
        {
            LogMessage?.Invoke(string.Format(ExecutionLog.Cloud_DownloadAlgoPkgError, ex.Message));
            return Result<AlgorithmPackage>.Fail(
                string.Format(Errors.Cloud_DownloadAlgoPkgFailed, Errors.Cloud_Cause_ParseError), "Cloud_DownloadAlgoPkgFailed", ex);
        }
    }
}
