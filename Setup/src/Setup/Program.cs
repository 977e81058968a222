using Lorsalin.Diagnostics.LogHandler;
using Lorsalin.Diagnostics.LogHandler.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Setup.Core.Errors;
using Setup.Core.Federation;
using Setup.Core.Input;
using Setup.Core.Install;
using SystemHelper = Setup.Core.Licences.Client.SystemHelper;
using Setup.Core.Logging;

namespace Setup;

/// <summary>
/// The installer: settings from appsettings.json beside the program, overridden by the flags (or any
/// <c>--Section:Key=value</c>); then inputs → framework → provisioning → deploy → host-tree ownership →
/// federation (secondary) → Store base apps (when an instance token is set).
/// </summary>
public static class Program
{
    /// <summary>The flags the code names, mapped onto the settings they set.</summary>
    private static readonly Dictionary<string, string> Flags = new()
    {
        ["--install-dir"] = "InstallDir",
        ["--instance-name"] = "InstanceName",
        ["--main-url"] = "Federation:MainUrl",
        ["--db-connection"] = "DbConnection",
        ["--service-user"] = "Deploy:ServiceUser",
        ["--web-server"] = "Deploy:WebServer",
        ["--web-port"] = "Deploy:WebPort",
        ["--iis"] = "Deploy:Iis",
    };

    public static async Task<int> Main(string[] args)
    {
        var config = new ConfigurationManager();
        config.AddJsonFile("appsettings.json");
        config.AddCommandLine(args.Select(a => a == "--iis" ? "--iis=true" : a).ToArray(), Flags);
        Logger.Initialize();
        await using var services = new ServiceCollection().AddLorsalinDiagnostics(config).BuildServiceProvider();
        Bootstrapper.RegisterToProxy(services);
        try
        {
            return await RunAsync(config);
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            return 1;
        }
        finally
        {
            LogProxy.Flush();
        }
    }

    private static async Task<int> RunAsync(IConfiguration config)
    {
        string? Setting(string key) => string.IsNullOrWhiteSpace(config[key]) ? null : config[key];
        var log = new LogProgress();
        var ct = CancellationToken.None;

        var options = new InstallationOptions
        {
            InstallDir = Setting("InstallDir"),
            InstallDirExplicit = Setting("InstallDir") is not null,
            InstanceName = Setting("InstanceName"),
            MainInstanceUrl = Setting("Federation:MainUrl"),
            IsMainInstance = Setting("Federation:MainUrl") is null,
            WebPort = config.GetValue("Deploy:WebPort", PortPlanner.DefaultWebPort),
        };
        IInstallInputSource source = Console.IsInputRedirected ? new SilentInstallInputSource() : new ConsoleInstallInputSource();
        if (!InstallInputResolver.Resolve(options, source, out var errors, log))
        {
            foreach (var error in errors) Logger.Error($"{error.Code}: {error.Message}");
            return 1;
        }
        string installDir = options.InstallDir!;
        string instance = options.InstanceName!;
        string storeUrl = config["Store:BaseUrl"] ?? "";

        using var http = new HttpClient();
        var framework = await new FrameworkInstaller(http, null, Setting("Store:InstanceToken") ?? "").RunAsync(new FrameworkInstallOptions
        {
            InstallPath = installDir,
            InstanceName = instance,
            InstallCategories = Enum.GetValues<FrameworkCategoryKind>(),
            StoreBaseUrl = storeUrl,
            StoreApiPath = config["Store:ApiPath"] ?? "/api/framework/release",
            StorePublicKeyBase64 = Setting("Store:PublicKeyBase64"),
            FeedBaseUrl = Setting("Feed:BaseUrl"),
            AnonymousFeedBaseUrl = Setting("Feed:AnonymousBaseUrl"),
            FeedApiKey = Setting("Feed:ApiKey"),
        }, log, ct);

        await new InstanceProvisioner().ProvisionAsync(installDir, instance, "localhost", config["Seed:Root"] ?? "", log, ct,
            Setting("DbConnection") ?? Environment.GetEnvironmentVariable("LORSALIN_DB_CONNECTION"));

        var fingerprint = options.IsMainInstance ? null : SystemHelper.GenerateHardwareID();
        var deploy = new FrameworkDeployOptions
        {
            InstallPath = installDir,
            InstanceName = instance,
            IsMainInstance = options.IsMainInstance,
            Environment = options.Environment!,
            AppPort = options.AppPort,
            MgmtPort = options.MgmtPort,
            WorkflowPort = options.WorkflowPort,
            WebPortalHttpPort = options.WebPort,
            IsWebServerNone = string.Equals(config["Deploy:WebServer"], "none", StringComparison.OrdinalIgnoreCase),
            EnableIis = config.GetValue<bool>("Deploy:Iis"),
            UpdateServicePortStart = config.GetValue<int?>("Deploy:UpdateServicePortStart"),
            UpdateStoreBaseUrl = storeUrl,
            UpdateStorePublicKeyBase64 = Setting("Store:PublicKeyBase64"),
            FederationMainServiceUrl = options.MainInstanceUrl,
            FederationNodeFingerprint = fingerprint,
        };
        if (config["Deploy:ServiceUser"] is { } user) deploy.ServiceUser = user;
        var deployed = await new FrameworkDeployer().DeployAsync(deploy, framework.ExtractedRoots, log, ct);
        deployed.Warnings.ForEach(Logger.Warn);
        if (deployed.PrerequisiteFailures.Count > 0)
        {
            deployed.PrerequisiteFailures.ForEach(Logger.Error);
            return 1;
        }

        FrameworkDeployer.EnsureHostTreeOwnership(installDir, deploy.ServiceUser, "post-deploy", log);
        if (FrameworkDeployer.VerifyHostTreeOwnership(installDir, deploy.ServiceUser, log).Count > 0)
            throw new InstallationAbortedException(SetupErrorCode.HostConfigNotOwnedByServiceAccount,
                $"host trees under {installDir} hold files not owned by '{deploy.ServiceUser}' (listed above).");

        if (!options.IsMainInstance)
        {
            // The address MAIN calls back on: this machine's LAN IPv4 and the planned management port, unless set.
            var baseUrl = Setting("Federation:NodeBaseUrl");
            if (baseUrl is null)
            {
                var localIp = FederationRegisterClient.ResolveLocalIPv4();
                baseUrl = localIp.Length == 0 ? "" : $"http://{localIp}:{options.MgmtPort}";
            }
            var request = new FederationRegisterRequest
            {
                NodeFingerprint = fingerprint!,
                BaseUrl = baseUrl,
            };
            var registered = await new FederationRegisterClient().RegisterAsync(options.MainInstanceUrl!, request, log, ct);
            if (!registered.Ok)
            {
                Logger.Error($"{registered.FailureCode}: {registered.FailureDetail}");
                return 1;
            }
            Logger.Info($"[federation] registered with MAIN {options.MainInstanceUrl}: NodeId={registered.NodeId} Status={registered.Status} BaseUrl={request.BaseUrl}");
        }

        if (Setting("Store:InstanceToken") is { } token)
        {
            var apps = await new StoreAppInstaller(http).InstallAsync(storeUrl, Path.Combine(installDir, "Apps", "Instance", instance),
                config["Store:InstanceId"] ?? "", token, Setting("Store:PublicKeyBase64"), log, ct);
            if (!apps.Success)
            {
                Logger.Error(apps.Error ?? "Store base apps failed.");
                return 1;
            }
            apps.Installed.ForEach(app => Logger.Info($"Store app installed: {app.Name} {app.Version}"));
        }

        Logger.Info($"Installation complete: instance '{instance}' in {installDir} (framework {framework.Version}).");
        return 0;
    }

    /// <summary>Progress lines of every step, written through the Setup logger as they come.</summary>
    private sealed class LogProgress : IProgress<string>
    {
        public void Report(string value) => Logger.Info(value);
    }
}
