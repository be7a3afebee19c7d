/*
 * Talks to the license service over HTTP and implements license, credit and CLI account calls
 * through a named HttpClient from the factory. Each public method builds a request DTO, usually
 * with a fresh RequestId, then goes through Post or Get. Post signs any ISignedRequest with the
 * shared secret, and PostAndValidateResponse also checks the response signature against that same
 * RequestId. Failed status codes become ApiException in GetApiException, and transient transport
 * errors become NetworkException in Send. Every URL is resolved relative to the configured service
 * URL.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Valbera.Integration.Utils;
using Valbera.Utils;

namespace Valbera.License.Client;

public class LicenseService(string secret, string serviceUrl, IHttpClientFactory httpClientFactory)
    : ILicenseService, ICreditService, ICliAccountService
{
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly string _secret = secret;
    private readonly string _serviceUrl = serviceUrl;

    /// <summary>
    /// The service returns a machine-readable error code and an upgrade link in these headers. Both
    /// are read only from failed responses.
    /// </summary>
    private const string ErrorCodeHeader = "X-Valbera-Error";
    private const string UpgradeUrlHeader = "X-Valbera-Upgrade-Url";

    /// <summary>
    /// A client is created per call under the name "License", so its handlers and timeouts are
    /// whatever the factory registers for that name.
    /// </summary>
    private HttpClient GetHttpClient() => _httpClientFactory.CreateClient("License");

    /// <summary>
    /// This is read as each request is built. Anonymous registration, verify, register, skill job
    /// node creation, solution cost and both CLI calls pass it to WithIdentity; the other calls
    /// never send it.
    /// </summary>
    public ClientIdentity? Identity { get; set; }

    /// <summary>
    /// Builds the exception for a failed response. 502 and 503 give ServerError with a fixed
    /// message, and 401 hands the header code (or reason phrase) to ApiException as its first
    /// argument. Every other status gives ServerError with that code as the message. For example, a
    /// 401 that yields CliAllowanceUsed with body " Buy more " ends with the message "Buy more".
    /// </summary>
    private static async Task<Exception> GetApiException(HttpResponseMessage response, string path)
    {
        // The body is read first so the CliAllowanceUsed branch can use it. It is null when
        // reading failed.
        var body = await ReadBody(response);

        var exception = response.StatusCode is
            System.Net.HttpStatusCode.BadGateway or
            System.Net.HttpStatusCode.ServiceUnavailable
            ? new ApiException(ApiExceptionType.ServerError, "Server unavailable.")
            : response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? new ApiException(GetErrorCode(response), null)
                : new ApiException(ApiExceptionType.ServerError, GetErrorCode(response));

        // Rebuilding the exception loses nothing, because status, body and upgrade URL are only
        // set after this point.
        if (exception.Type == ApiExceptionType.CliAllowanceUsed && !string.IsNullOrWhiteSpace(body))
            exception = new ApiException(ApiExceptionType.CliAllowanceUsed, body.Trim());

        exception.StatusCode = (int)response.StatusCode;
        exception.ResponseBody = body;
        // Takes the first non-blank value. The URL stays null when the header is absent or every
        // value is blank.
        if (response.Headers.TryGetValues(UpgradeUrlHeader, out var upgradeValues))
            exception.UpgradeUrl = upgradeValues.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));

        // The path, status and body are copied into Exception.Data too, for code that only
        // inspects that dictionary.
        exception.Data["LicensePath"] = path;
        exception.Data["LicenseStatus"] = exception.StatusCode;
        exception.Data["LicenseResponseBody"] = exception.ResponseBody;

        return exception;
    }

    // Caps incoming JSON body size captured into ApiException diagnostics.
    private static async Task<string?> ReadBody(HttpResponseMessage response)
    {
        // Any failure while reading yields null, so the status-based exception is still produced.
        try
        {
            var raw = await response.Content.ReadAsStringAsync();
            // A body of up to 2000 characters is kept whole. A 2500-character body becomes its
            // first 2000 characters plus "... (truncated)".
            return raw.Length <= 2000 ? raw : raw[..2000] + "... (truncated)";
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first non-empty error-header value, otherwise the HTTP reason phrase, which may
    /// itself be null.
    /// </summary>
    private static string? GetErrorCode(HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues(ErrorCodeHeader, out var values))
            foreach (var value in values)
                if (!string.IsNullOrEmpty(value))
                    return value;

        return response.ReasonPhrase;
    }

    public async Task<string> GetBillingUrlAsync(Guid activationId)
    {
        var req = new ApiBillingRequest { ActivationId = activationId, RequestId = Guid.NewGuid() };
        var response = await PostAndValidateResponse<ApiBillingResponse>("api/v2/billing", req);

        return response.Url;
    }

    /// <summary>
    /// Always returns true when it returns at all. Any failure surfaces as an exception from
    /// PostAndValidateResponse instead.
    /// </summary>
    public async Task<bool> CreateRegistrationAsync(string email, string profession, string clientKey)
    {
        var guid = Guid.NewGuid();
        var req = new ApiCreateRegistrationRequest {
            Email = email,
            RequestId = guid,
            Profession = profession,
            ClientKey = clientKey
        };

        await PostAndValidateResponse<ApiResponse>("api/v2/create-registration", req);

        return true;
    }

    public async Task<ApiCreateAnonymousRegistrationResponse> CreateAnonymousRegistrationAsync(
        ApiCreateAnonymousRegistrationRequest body)
        => await PostAndValidateResponse<ApiCreateAnonymousRegistrationResponse>(
            "api/v2/create-anonymous-registration", body.WithIdentity(Identity));

    public async Task<Activation> VerifyAsync(
        Guid activationId,
        string fingerPrint,
        string userAgent,
        string machineName,
        string clientKey)
    {
        var req = new ApiVerifyRequest
        {
            ActivationId = activationId,
            FingerPrint = fingerPrint,
            RequestId = Guid.NewGuid(),
            UserAgent = userAgent,
            MachineName = machineName,
            ClientKey = clientKey
        }.WithIdentity(Identity);
        var responseData = await PostAndValidateResponse<ApiVerifyResponse>("api/v2/verify", req);
        // Verification has no license key at hand, so the Activation's LicenseKey is Guid.Empty;
        // RegisterAsync fills it with the key it was given.
        return MapActivation(responseData, Guid.Empty);
    }

    public async Task<Activation> RegisterAsync(
        Guid licenseKey,
        string fingerPrint,
        string userAgent,
        string machineName,
        string clientKey)
    {
        // The email is sent empty; RegisterEmailAsync attaches one to an activation separately.
        var req = new ApiRegisterRequest
        {
            Email = "",
            LicenseKey = licenseKey,
            RequestId = Guid.NewGuid(),
            FingerPrint = fingerPrint,
            UserAgent = userAgent,
            MachineName = machineName,
            ClientKey = clientKey
        }.WithIdentity(Identity);
        var responseData = await PostAndValidateResponse<ApiVerifyResponse>("api/v2/register", req);
        return MapActivation(responseData, licenseKey);
    }

    /// <summary>
    /// Uses plain Post rather than PostAndValidateResponse. The request is still hashed if its type
    /// implements ISignedRequest, but the response signature is not checked.
    /// </summary>
    public async Task<int> CreateSkillJobNodeAsync(
        Guid activationId,
        Guid sessionId,
        int index,
        int depth,
        string path,
        string skillId,
        string pluginId,
        string solutionId,
        string pluginVersion,
        string fromFileType,
        string toFileType,
        int fileCount,
        double fileSizeInMb,
        long? units,
        double multiplier,
        string clientName,
        string clientVersion,
        string clientKey,
        string command,
        bool debug,
        CancellationToken ct)
    {
        var req = new ApiCreateSkillJobNodeRequest
        {
            RequestId = Guid.NewGuid(),
            ActivationId = activationId,
            SessionId = sessionId,
            Index = index,
            Depth = depth,
            Path = path,
            FileCount = fileCount,
            FileSizeInMb = fileSizeInMb,
            Units = units,
            Multiplier = multiplier,
            SolutionId = solutionId,
            SkillId = skillId,
            PluginId = pluginId,
            FromFileType = fromFileType,
            ToFileType = toFileType,
            PluginVersion = pluginVersion,
            ClientName = clientName,
            ClientVersion = clientVersion,
            ClientKey = clientKey,
            Command = command,
            Debug = debug
        }.WithIdentity(Identity);
        var response = await Post<ApiCreateSkillJobNodeResponse>("api/v2/create-skill-job-node", req);

        return response.NodeId;
    }

    /// <summary>
    /// The nodeId identifies a node within the session, as returned by CreateSkillJobNodeAsync. The
    /// response is not signature-checked.
    /// </summary>
    public async Task<(int Cost, int? Balance)> ReportSkillJobNodeAsync(
        Guid activationId,
        Guid sessionId,
        int nodeId,
        int state,
        string toFileTypes,
        string failedMessage,
        string failedFile,
        long? duration,
        CancellationToken ct)
    {
        var guid = Guid.NewGuid();
        var req = new ApiReportSkillJobNodeRequest
        {
            RequestId = guid,
            ActivationId = activationId,
            SessionId = sessionId,
            NodeId = nodeId,
            State = state,
            ToFileType = toFileTypes,
            FailedMessage = failedMessage,
            FailedFile = failedFile,
            Duration = duration,
        };
        var resp = await Post<ApiReportSkillJobNodeResponse>("api/v2/report-skill-job-node", req);
        return (resp.TotalCredits, resp.CreditCurrencyId);
    }

    /// <summary>
    /// Returns the response's Balances array as it is, without response validation.
    /// </summary>
    public async Task<CurrencyBalance[]> GetCreditBalanceAsync(Guid activationId, CancellationToken ct)
    {
        var req = new ApiGetCreditBalanceRequest { ActivationId = activationId, };
        var response = await Post<ApiGetCreditBalanceResponse>("api/v2/get-credit-balance", req);

        return response.Balances;
    }

    public async Task<ApiGetSolutionCostResponse> GetSolutionCostAsync(ApiGetSolutionCostRequest body,
        CancellationToken ct)
    {
        // On ApiException, stores the comma-joined skill ids of all manifests in e.Data under
        // "SkillIds". It then rethrows, keeping the original stack trace. NetworkException passes
        // through untouched.
        try
        {
            return await Post<ApiGetSolutionCostResponse>("api/v2/get-solution-cost", body.WithIdentity(Identity));
        }
        catch (ApiException e)
        {
            e.Data[nameof(SkillIds)] = string.Join(",", SkillIds(body));
            throw;
        }
    }

    public async Task<ApiGetProductsResponse> GetSubscriptionProductsAsync(string? key = null)
    {
        // The key is added only when given, so a null key sends no query string. A key "pro"
        // becomes "?key=pro".
        var queryParams = new Dictionary<string, string>();
        if (key != null)
            queryParams.Add(nameof(key), key);

        return await Get<ApiGetProductsResponse>("api/v1/products/subscriptions", queryParams);
    }

    /// <summary>
    /// Same shape as the subscription call, but against the credits endpoint.
    /// </summary>
    public async Task<ApiGetProductsResponse> GetCreditProductsAsync(string? key = null)
    {
        var queryParams = new Dictionary<string, string>();
        if (key != null)
            queryParams.Add(nameof(key), key);

        return await Get<ApiGetProductsResponse>("api/v1/products/credits", queryParams);
    }

    /// <summary>
    /// Always returns true when it returns; failures throw instead.
    /// </summary>
    public async Task<bool> UnregisterAsync(Guid activationId)
    {
        var request = new ApiUnregisterRequest { RequestId = Guid.NewGuid(), ActivationId = activationId };
        await PostAndValidateResponse<ApiResponse>("api/v2/unregister", request);
        return true;
    }

    public async Task<bool> RegisterEmailAsync(Guid activationId, string email)
    {
        var req = new ApiRegisterEmailRequest { Email = email, RequestId = Guid.NewGuid(), ActivationId = activationId };
        await PostAndValidateResponse<ApiResponse>("api/v2/register-email", req);
        return true;
    }

    public async Task<CliBuyCode> CreateCliBuyCodeAsync(Guid activationId, string fingerPrint)
    {
        var req = new ApiCliBuyCodeRequest { ActivationId = activationId, FingerPrint = fingerPrint, RequestId = Guid.NewGuid() }.WithIdentity(Identity);
        var resp = await PostAndValidateResponse<ApiCliBuyCodeResponse>("api/v3/cli/buy-code", req);
        // SpecifyKind relabels Expires as UTC without converting it, so the service's timestamp is
        // taken to already be UTC.
        return new CliBuyCode(resp.Code, resp.Url, DateTime.SpecifyKind(resp.Expires, DateTimeKind.Utc));
    }

    public async Task<string> RequestCliLoginAsync(Guid activationId, string fingerPrint, string email)
    {
        var req = new ApiCliLoginRequest
        {
            ActivationId = activationId,
            FingerPrint = fingerPrint,
            Email = email,
            RequestId = Guid.NewGuid(),
        }.WithIdentity(Identity);
        var resp = await PostAndValidateResponse<ApiCliLoginResponse>("api/v3/cli/login", req);
        return resp.ConfirmCode;
    }

    /// <summary>
    /// Walks each solution's manifest tree depth-first: a node's own SkillId, then its Sequence
    /// children in order, then its Fallback. Null requests, solutions, manifests and sequences are
    /// skipped, and empty ids are left out. For example, a manifest A with sequence [B, C] and
    /// fallback D gives A, B, C, D; if B has fallback E, the result is A, B, E, C, D.
    /// </summary>
    private static IEnumerable<string> SkillIds(ApiGetSolutionCostRequest request)
    {
        var ids = new List<string>();

        foreach (var solution in request?.Solutions ?? Array.Empty<ApiGetSolutionCostRequest.Solution>())
            Edges(solution?.Manifest);

        return ids;

        void Edges(ApiGetSolutionCostRequest.Manifest m)
        {
            if (m == null)
                return;

            if (!string.IsNullOrEmpty(m.SkillId))
                ids.Add(m.SkillId);

            foreach (var child in m.Sequence ?? Array.Empty<ApiGetSolutionCostRequest.Manifest>())
                Edges(child);

            Edges(m.Fallback);
        }
    }

    /// <summary>
    /// Copies the verify response into an Activation field by field. CurrentProduct is dereferenced
    /// directly, so a response without it throws NullReferenceException.
    /// </summary>
    private static Activation MapActivation(ApiVerifyResponse responseData, Guid licenseKey) => new()
    {
        ActivationId = responseData.ActivationId,
        CustomerName = responseData.CustomerName,
        ReferralKey = responseData.ReferralKey,
        Email = responseData.Email,
        LicenseKey = licenseKey,
        IsAnonymous = responseData.IsAnonymous,
        IsTest = responseData.IsTest,
        CurrentProduct = new Activation.Product
        {
            Key = responseData.CurrentProduct.Key,
            Expires = responseData.CurrentProduct.Expires,
            Renews = responseData.CurrentProduct.Renews,
            Id = responseData.CurrentProduct.Id,
            Name = responseData.CurrentProduct.Name,
            Unlimited = responseData.CurrentProduct.Unlimited,
            Perpetual = responseData.CurrentProduct.Perpetual,
            UnlimitedSkillJobCreditLimit = responseData.CurrentProduct.UnlimitedSkillJobCreditLimit,
            AllowBatchProcessing = responseData.CurrentProduct.AllowBatchProcessing,
            AllowCli = responseData.CurrentProduct.AllowCli,
            AllowConcierge = responseData.CurrentProduct.AllowConcierge,
            AllowCommercialUse = responseData.CurrentProduct.AllowCommercialUse,
            Deprecated = responseData.CurrentProduct.Deprecated,
        },
        CliAllowance = responseData.CliAllowance
    };


    /// <summary>
    /// Throws InvalidResponse when the body deserializes to null, or when its signature does not
    /// match this request's RequestId under the shared secret.
    /// </summary>
    private async Task<TRes> PostAndValidateResponse<TRes>(string path, ISignedRequest req)
        where TRes : ApiResponse
    {
        var response = await Post<TRes>(path, req);

        if (response == null || !response.IsValid(req.RequestId, _secret))
            throw new ApiException(ApiExceptionType.InvalidResponse);

        return response;
    }

    /// <summary>
    /// UpdateHash must run before the lambda serializes req, or the stale or empty hash would be
    /// sent. The request is serialized as its runtime type because it is passed as object.
    /// </summary>
    private async Task<TRes> Post<TRes>(string path, object req)
    {
        var httpClient = GetHttpClient();

        if (req is ISignedRequest signedRequest)
            signedRequest.UpdateHash(_secret);

        // Failed statuses throw ApiException inside the call, and Send lets that through
        // unchanged.
        return await Send(path, async () =>
        {
            var response = await httpClient.PostAsJsonAsync(GetUrl(path), req);
            if (!response.IsSuccessStatusCode)
                throw await GetApiException(response, path);
            // This can return null for a JSON null body. Only PostAndValidateResponse checks for
            // that case.
            return await response.Content.ReadFromJsonAsync<TRes>();
        });
    }

    // Wraps an outbound call so transient transport failures surface as NetworkException.
    // ApiException is server-classified and passes through unwrapped.
    private async Task<TRes> Send<TRes>(string path, Func<Task<TRes>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception e) when (e is not ApiException && e.IsTransientNetworkError())
        {
            // Only the service host is recorded. Any query string already appended to path does
            // not affect Host.
            throw new NetworkException(e, GetUrl(path).Host);
        }
    }

    private async Task<TRes> Get<TRes>(string path, Dictionary<string, string>? queryParams = null)
    {
        var httpClient = GetHttpClient();

        if (queryParams?.Count > 0)
        {
            // FormUrlEncodedContent does the escaping; for example, {key: "a b"} appends
            // "?key=a+b". Null or empty dictionaries leave the path unchanged.
            var queryString = await new FormUrlEncodedContent(queryParams).ReadAsStringAsync();
            path += "?" + queryString;
        }

        return await Send(path, async () =>
        {
            var response = await httpClient.GetAsync(GetUrl(path));

            if (!response.IsSuccessStatusCode)
                throw await GetApiException(response, path);

            return await response.Content.ReadFromJsonAsync<TRes>();
        });
    }

    /// <summary>
    /// Standard Uri resolution applies. A base URL ending in "/lic" without a trailing slash loses
    /// "lic" when combined with "api/v2/verify".
    /// </summary>
    private Uri GetUrl(string path) => new Uri(new Uri(_serviceUrl), path);
}
