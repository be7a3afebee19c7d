using Microsoft.Extensions.DependencyInjection;
using Valbera.Integration;
using Valbera.Integration.Plugins.Dependencies;

namespace Valbera.Core;

/// <summary>
/// The process-wide services a plugin's skill can ask for in its constructor (fonts, HTTP, running
/// recipes, plugin dependencies). The host registers them once at start.
/// </summary>
public class ValberaServiceProvider : IServiceProvider
{
	public static ValberaServiceProvider Current { get; } = new();

	private readonly List<object> _services = new();
	private IHttpClientFactory _httpClientFactory;

	/// <summary>
	/// The registered factory; until one is registered, a plain one of its own.
	/// </summary>
	public IHttpClientFactory HttpClientFactory
	{
		get
		{
			lock (_services)
			{
				return _httpClientFactory ??= new ServiceCollection().AddHttpClient().BuildServiceProvider()
					.GetRequiredService<IHttpClientFactory>();
			}
		}
	}

	public void Register(IFontResolver fontResolver, IHttpClientFactory httpClientFactory,
		IRecipeExecutorHelper recipeExecutorHelper, IPluginDependencyResolver pluginDependencyResolver)
	{
		lock (_services)
		{
			_httpClientFactory = httpClientFactory;
			_services.Clear();
			_services.AddRange(new object[] { fontResolver, httpClientFactory, recipeExecutorHelper, pluginDependencyResolver }
				.Where(e => e != null));
		}
	}

	/// <summary>
	/// The first registered service of the asked type; null when there is none.
	/// </summary>
	public object GetService(Type serviceType)
	{
		if (serviceType == typeof(IHttpClientFactory))
		{
			return HttpClientFactory;
		}

		lock (_services)
		{
			return _services.FirstOrDefault(serviceType.IsInstanceOfType);
		}
	}
}
