using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valbera.Core;

namespace Valbera.API;

/// <summary>
/// What the conversion service answers when a cloud process is created: where to upload the
/// input, and the process to ask about.
/// </summary>
public class InitResponse
{
	public string ProcessId { get; set; }
	public Uri UploadUri { get; set; }
}

public enum StatusValue
{
	Pending,
	Running,
	Finished,
	Failed
}

/// <summary>
/// The state of a cloud process; once finished, where to download the output.
/// </summary>
public class StatusResponse
{
	public string ProcessId { get; set; }
	public StatusValue Status { get; set; }
	public int Percent { get; set; }
	public Uri DownloadUri { get; set; }
	public string Message { get; set; }
	/// <summary>
	/// Why a failed process failed; "vendorRejected" when the converter could not read the file.
	/// </summary>
	public string FailureKind { get; set; }
}

/// <summary>
/// Client of the conversion service that runs cloud skills (<see cref="ServiceEndpoints.ApiUrl"/>):
/// a process is created, its input uploaded, its status polled and it is deleted at the end.
/// </summary>
public class ValberaApiService
{
	private static readonly HttpClient Client = new();

	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
	};

	private readonly string _serviceUrl;

	public ValberaApiService() : this(ServiceEndpoints.ApiUrl)
	{
	}

	public ValberaApiService(string serviceUrl)
	{
		_serviceUrl = serviceUrl.TrimEnd('/');
	}

	public async Task<InitResponse> Init(string clientVersion, string skillId, string inputFormat, string outputFormat,
		Guid activationId, Guid sessionId, int nodeId, CancellationToken ct, Dictionary<string, object> parameters)
	{
		var body = new
		{
			clientVersion,
			skillId,
			inputFormat,
			outputFormat,
			activationId,
			sessionId,
			nodeId,
			parameters
		};
		using var response = await Client.PostAsJsonAsync($"{_serviceUrl}/v1/processes", body, Json, ct);
		response.EnsureSuccessStatusCode();
		return await response.Content.ReadFromJsonAsync<InitResponse>(Json, ct);
	}

	public async Task<StatusResponse> Status(string processId, CancellationToken ct)
	{
		using var response = await Client.GetAsync($"{_serviceUrl}/v1/processes/{Uri.EscapeDataString(processId)}", ct);
		response.EnsureSuccessStatusCode();
		return await response.Content.ReadFromJsonAsync<StatusResponse>(Json, ct);
	}

	public async Task Delete(string processId, CancellationToken ct)
	{
		try
		{
			using var response = await Client.DeleteAsync($"{_serviceUrl}/v1/processes/{Uri.EscapeDataString(processId)}", ct);
		}
		catch (HttpRequestException)
		{
			// A process left behind expires on the service.
		}
	}
}
