/*
 * Wires up the web service. ConfigureServices registers API versioning, one Swagger document per
 * API version, MVC with Newtonsoft JSON that writes enums as camel-case strings, and a Marten
 * document store on Postgres. It also registers configuration objects bound from named sections,
 * HTTP clients, authorization chosen by the AccessControl switch, and the message-queue workers.
 * Configure then builds the request pipeline in order: exception handling first, the shared
 * security setup, a no-cache header, anti-forgery tokens, MVC routing and, when enabled, Swagger.
 * The constructor calls ConfigureEnvironment on the startup configuration service before its
 * ConfigureServices and Configure are called.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AppDistributionService.Authorization;
using AppDistributionService.Configurations;
using AppDistributionService.DataAccess;
using AppDistributionService.DistributionEvaluation;
using AppDistributionService.Elastic;
using AppDistributionService.Elastic.Engine;
using AppDistributionService.Event;
using AppDistributionService.Exceptions;
using AppDistributionService.Extensions;
using AppDistributionService.Deployments;
using AppDistributionService.Deployments.OAuth;
using AppDistributionService.Elastic.Tus;
using AppDistributionService.Notifications;
using AppDistributionService.Persistence;
using AppDistributionService.Sense;
using AppDistributionService.Sense.License;
using AppDistributionService.Workflow;
using AppDistributionService.Workflow.Locking;
using Marten;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Npgsql;
using Polly;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Extensions;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.MessageQueue;
using Garvovex.ServiceUtils.MessageQueue.Handlers;
using Garvovex.ServiceUtils.MessageQueue.Postgres;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Garvovex.ServiceUtils.Security.AntiForgery;
using Garvovex.ServiceUtils.Security.Cryptography;
using Garvovex.ServiceUtils.Swagger;
using Garvovex.ServiceUtils.Validation;

namespace AppDistributionService
{
	using System.Runtime.InteropServices;
	using AppDistributionService.Model;
	using Microsoft.AspNetCore.Http.Features;
	using Microsoft.AspNetCore.Mvc.Versioning;
	using Garvovex.ServiceUtils.Security.Certificates;
	using Garvovex.ServiceUtils.Services;
	using Microsoft.OpenApi;

	public class Startup
	{
		/// <summary>
		/// Shown as the version of every Swagger document, whatever API version group the document
		/// is for.
		/// </summary>
		private const string ApiVersion = "1.3.0";
		private readonly ILogger _logger;
		private readonly IHostingEnvironment _environment;

		/// <summary>
		/// The host's logger factory is stored in LoggingProvider before this class creates its
		/// logger. Loggers made through LoggingProvider from then on, such as the status manager's
		/// field, therefore use that factory.
		/// </summary>
		public Startup(IHostingEnvironment env, ILoggerFactory loggerFactory, IStartupConfigurationService startupConfigurationService, IConfiguration configuration)
		{
			StartupConfigurationService = startupConfigurationService;
			Configuration = configuration;
			LoggingProvider.LoggerFactory = loggerFactory;
			_logger = LoggingProvider.CreateLogger<Startup>();
			_logger.LogInformation("{system_info}", new SystemInfo());
			_environment = env;
			// Fills the JWT, server and authorization settings before ConfigureServices hands the
			// service collection to the same object.
			StartupConfigurationService.ConfigureEnvironment(env, Configuration);
		}

		public IConfiguration Configuration { get; }
		private IStartupConfigurationService StartupConfigurationService { get; }

		public void ConfigureServices(IServiceCollection services)
		{
			// With ReportApiVersions on, responses carry headers that list the supported API
			// versions.
			services.AddApiVersioning(options =>
			{
				options.ReportApiVersions = true;
				// The controllers carry no [ApiController], so versioning must not be limited to API controllers.
				options.UseApiBehavior = false;
			});

			// Register the Swagger generator, defining one or more Swagger documents
			var commentsFilename = Path.Combine(Directory.GetCurrentDirectory(), "app-distribution-service.xml");
			services.AddSwaggerGen(options =>
				{
					// This options callback runs when Swagger options are first resolved, after
					// all registrations. The provider built here therefore includes the versioned
					// API explorer registered further down.
					var provider = services.BuildServiceProvider().GetRequiredService<IApiVersionDescriptionProvider>();

					foreach (var description in provider.ApiVersionDescriptions)
					{
						// One document per version group; with the 'v'V format registered below,
						// API version 1.0 yields the group and document name v1.
						options.SwaggerDoc(description.GroupName, new OpenApiInfo
						{
							Title = $"App Distribution Service API",
							Description = "Service for distributing Sense apps between hybrid environments.",
							Version = ApiVersion
						});
					}

					options.OperationFilter<SwaggerDefaultValues>();

					// Filter out APIs excluded from API Governance if specified in API Contract file
					options.OperationFilter<ApiGovernanceFilter>();

					// The XML comments path was built from the working directory, not the content
					// root set in Program, so the file is looked up where the process was started
					// from.
					options.IncludeXmlComments(commentsFilename);

				}
			);
			// Swagger follows the Newtonsoft settings below, whose StringEnumConverter shows enums as strings in the schema
			services.AddSwaggerGenNewtonsoftSupport();

			// Add framework services.
			var mvcBuilder = services.AddMvcCore(options => options.EnableEndpointRouting = false)
				.AddControllersAsServices()
				.AddApiExplorer()
				.AddNewtonsoftJson(options => options.SerializerSettings.Converters.Add(
					// serializes enums as strings for display in clients (JavaScript)
					new StringEnumConverter {CamelCaseText = true}));
			// Add API version info based on: https://github.com/Microsoft/aspnet-api-versioning/blob/master/samples/aspnetcore/SwaggerSample/Startup.cs
			services.AddVersionedApiExplorer(options => options.GroupNameFormat = "'v'V");
			StartupConfigurationService.ConfigureServices(services, mvcBuilder);

			// These Postgres settings are merged below into the message-queue and advisory-lock
			// configurations.
			var pgsqlConfig = Configuration.CreateOrDefault<PostgresConfiguration>("Postgres");

			// One document store for the service, built on first use from the Postgres section.
			services.AddSingleton<IDocumentStore>((IServiceProvider p) =>
			{
				// The section is read again inside the factory, which runs on the first resolve of
				// IDocumentStore.
				var postgresConfig = Configuration.CreateOrDefault<PostgresConfiguration>("Postgres");
				var certificatesProviderService = p.GetService<CertificatesProviderService>();

				// The cipher is set only on Windows and is null elsewhere; Debug follows the
				// Development environment.
				var factory = new DbConnectionFactory(certificatesProviderService, LoggingProvider.LoggerFactory)
				{
					Cipher = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new MachineKeyDataCipher() : null,
					Debug = _environment.IsDevelopment()
				};

				// The == true test treats a missing Postgres section or Security block as an
				// unsecured connection for this log line.
				if (postgresConfig?.Security?.Enable == true)
				{
					_logger.LogDebug("Creating document store with a secure connection");
				}
				else
				{
					_logger.LogDebug("Creating document store with a un-secure connection");
				}

				var documentStore = DocumentStore.For((StoreOptions config) =>
				{
					// The connection string is produced once, without cancellation, when the store
					// is built; all documents live in the app_distribution_service schema.
					config.Connection(factory.Create(postgresConfig, System.Threading.CancellationToken.None).ConnectionString);
					config.DatabaseSchemaName = "app_distribution_service";
				});

				return documentStore;
			});
			// Scoped, so each request gets one provider whose delegate builds a UnitOfWork over
			// the singleton store.
			services.AddScoped<ISessionProvider>(p => new SessionProvider(() => new UnitOfWork(p.GetRequiredService<IDocumentStore>())));

			// These sections are bound once here, and the registrations below return these same
			// instances, so later reloads of the JSON files do not change them.
			var distributionConfig = Configuration.GetSection("Processes:Queue").Create<DistributionConfiguration>();
			var elasticConfig = Configuration.GetSection("Elastic:Tenant:Optimus").Create<ElasticConfiguration>();
			var tempContentConfig = Configuration.GetSection("Features:TempContent").Create<TempContentConfiguration>();
			var engineUploadConfiguration = Configuration.GetSection("Elastic:Tenant:Engine").Create<EngineUploadConfiguration>();
			var featureFlags = Configuration.GetSection("Features").Create<FeatureFlags>();

			var messageQueueConfig = Configuration.GetSection("MessageQueue").Create<EventSourceConfiguration>();
			var advisoryLockConfig = Configuration.GetSection("AdvisoryLocks").Create<AdvisoryLockConfiguration>();

			services.AddSingleton<IDistributionConfiguration>(p => distributionConfig);
			services.AddSingleton<IElasticConfiguration>(p => elasticConfig);
			services.AddSingleton<ITempContentConfiguration>(p => tempContentConfig);

			services.AddSingleton<IEngineUploadConfiguration>(p => engineUploadConfiguration);
			services.AddSingleton<FeatureFlags>(p => featureFlags);

			services.AddSingleton<IFileProvider, PhysicalFileProvider>(provider =>
			{
				// Rooted at the configured AppDataPath and created on the first resolve.
				return new PhysicalFileProvider(tempContentConfig.AppDataPath);
			});

			services.AddTransient<EventSourceConfiguration>(context =>
			{
				// Transient, so each resolve reruns Add on the one captured object and reassigns
				// its Postgres settings.
				messageQueueConfig.Postgres = messageQueueConfig.Postgres.Add(pgsqlConfig);
				return messageQueueConfig;
			});

			services.AddSingleton<AdvisoryLockConfiguration>(context =>
			{
				// Singleton, so the Postgres settings are merged in once, on the first resolve.
				advisoryLockConfig.Postgres = advisoryLockConfig.Postgres.Add(pgsqlConfig);
				return advisoryLockConfig;
			});

			services.AddTransient<IDbConnectionFactory>(p =>
			{
				var certificatesProviderService = p.GetService<CertificatesProviderService>();

				// A fresh factory is built on every resolve, with the same cipher and debug rules
				// as the document store's factory.
				var factory = new DbConnectionFactory(certificatesProviderService, LoggingProvider.LoggerFactory)
				{
					Cipher = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new MachineKeyDataCipher() : null,
					Debug = _environment.IsDevelopment()
				};

				return factory;
			});

			var qrsConfig = Configuration.GetSection("Qrs").Create<QrsConfiguration>();
			var hybridDeploymentConfig = Configuration.GetSection("HybridDeployment").Create<HybridDeploymentConfiguration>();
			var accessControlConfig = Configuration.GetSection("AccessControl").Create<AccessControlConfiguration>();
			var subscriptionConfig = Configuration.GetSection("Subscription").Create<SubscriptionConfiguration>();

			services.AddHttpContextAccessor();
			services.AddMemoryCache();
			services.AddSingleton<CertificatesProviderService>();
			services.AddQrsHttpClient(qrsConfig);
			services.AddDeploymentHttpClient(hybridDeploymentConfig);
			services.AddElasticHttpClient(elasticConfig);
			services.AddTusHttpClient();

			// Status rows are filtered by the repository's security rules when access control is on.
			if (accessControlConfig.Enable)
			{
				// Scoped QRS-backed authorization is used when AccessControl:Enable is true;
				// otherwise one pass-through instance serves the whole process.
				services.AddScoped<IAuthorizationService, QrsAuthorizationService>();
			}
			else
			{
				services.AddSingleton<IAuthorizationService, PassThroughAuthorizationService>();
			}
			// Scoped, so it shares the request's session provider and authorization service.
			services.AddScoped<IAppDistributionStatusManager, AppDistributionStatusManager>();

			// Workers: the app.update notifications, their handler and the sync workflow.
			services.AddTransient<ISyncAppWorkflow, SyncAppWorkflow>();
			services.AddTransient<IElasticClientFactory, ElasticClientFactory>();
			services.AddTransient<ITusHttpClientFactory, TusHttpClientFactory>();
			// Tokens from the hybrid deployment client are wrapped in a cache backed by the memory
			// cache registered above.
			services.AddSingleton<IAuthenticationTokenProvider>(p => new CachingAuthenticationTokenProvider(
				new AuthenticationTokenProvider(p.GetRequiredService<IHybridDeploymentRestClient>()),
				p.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>(),
				p.GetRequiredService<ILoggerFactory>()));
			services.AddSingleton<IFileStorageAdapter, FileStorageAdapter>();
			services.AddTransient<UpdateHandler>();
			services.AddSingleton<ITopicHandlerProvider, EventHandlerProvider>();
			services.AddSingleton<INotificationLock, PgsqlAdvisoryNotificationLock>();
			services.AddSingleton<IEventListener, PostgresEventListener>();
			services.AddSingleton<IConsumerFactory, PostgresConsumerFactory>();
			services.AddSingleton<IMessageQueue, MessageQueue>();
			services.AddSingleton<EventManager>();
			services.AddSingleton<IValidationService, LicenseValidationService>();
			services.AddSingleton<ValidationStatusMonitor>();
			services.AddSubscriptionHost(subscriptionConfig);
		}

		public void Configure(IApplicationBuilder app, IHostingEnvironment env, IApplicationLifetime appLifetime, IApiVersionDescriptionProvider provider)
		{
			// Added first so it wraps every later middleware and the controllers.
			app.UseMiddleware<ExceptionHandlerMiddleware>();
			StartupConfigurationService.Configure(app);

			// Prevent the HTTP response being cached. Request that the response is cached in browser for the duration specified in the Cache-Control header.
			// max-age=0 instructs the client not to use its cached copy - the next time the resource is requested an If-None-Match request is sent.
			app.Use(async (context, nextMiddleware) =>
			{
				// Set in OnStarting because headers cannot change once the response has started.
				// Because it runs just before that point, it also replaces any Cache-Control
				// header a controller set.
				context.Response.OnStarting(() =>
				{
					context.Response.Headers["Cache-Control"] = "no-cache, max-age=0";
					return Task.CompletedTask;
				});

				await nextMiddleware.Invoke();
			});

			app.UseAntiForgeryTokens();

			// Configure Web API routing
			app.UseMvc(routes =>
			{
				// Conventional routing: an empty path goes to Home/Index, and the id segment is
				// optional.
				routes.MapRoute(
					name: "default",
					template: "{controller=Home}/{action=Index}/{id?}");
			});

			// Add the Swagger middleware to serve the Swagger spec at /swagger/
			if (bool.Parse(Configuration["Swagger:Enable"]))
			{
				app.UseSwagger();
				// bool.Parse throws on a missing or non-boolean value. Swagger:Enable is therefore
				// always required, and Swagger:EnableUi is required once Swagger is on.
				if (bool.Parse(Configuration["Swagger:EnableUi"]))
				{
					app.UseSwaggerUI(options =>
					{
						foreach (var description in provider.ApiVersionDescriptions)
						{
							// One UI entry per version; for example, group v1 is labelled V1 and
							// points at /swagger/v1/swagger.json.
							options.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json", description.GroupName.ToUpperInvariant());
						}
					});
				}
			}
		}
	}
}
