/*
 * Turns the extracted framework trees into configured, registered hosts for one instance.
 * DeployAsync is the only entry point. It prepares the service account and the instance
 * directories, registers the Update Service, then writes appsettings for the Application and
 * Workflow services and registers them. It then reconciles the Web.Portal config and publishes the
 * portal only if its readiness check passes: through IIS on Windows, or elsewhere as a loopback
 * Kestrel unit, optionally behind nginx. Every step reports to one progress sink and records its
 * hosts, warnings and prerequisite failures in a single FrameworkDeployResult. The public static
 * helpers chown and audit the host trees, the audit by running the find command.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Setup.Core.Errors;
using Setup.Platform;
using Setup.Platform.IIS;
using Setup.Platform.Linux;
using Setup.Platform.Mac;
using Setup.Platform.Net;
using Setup.Platform.Web;

namespace Setup.Core.Install;

/// <summary>
/// Orchestrates the final "deploy" phase: takes the framework categories that
/// were just extracted (Web / ApplicationService / WorkflowService) and
/// materialises the running pieces — service unit registration, IIS site
/// creation, port bindings, appsettings file writes, etc.
/// </summary>
public sealed class FrameworkDeployer
{
    /// <summary>
    /// Log prefix for ownership problems found on a host tree.
    /// </summary>
    public const string OwnershipWarningPrefix = "[warn][owner:verify]";

    /// <summary>
    /// Cap the individually-reported ownership mismatches; the offenders are listed up
    /// to this count and summarised as a number beyond it.
    /// </summary>
    private const int MaxReportedOwnershipMismatches = 10;

    /// <summary>
    /// Default set of static file extensions written when the shipped Web.Portal
    /// config has no <c>Settings:StaticFiles</c>.
    /// </summary>
    private const string DefaultStaticFilesSetting =
        ".htm,.html,.txt,.css,.js,.map,.json,.png,.jpg,.jpeg,.gif,.ico,.svg,.webp,.avif," +
        ".woff,.woff2,.ttf,.otf,.eot,.pdf,.zip,.rar,.mp4,.ogg,.webm,.swf,.tpl,.cur,.msg";

    /// <summary>
    /// Deploy the framework categories that have just been extracted to
    /// <paramref name="extractedRoots"/>. Any category not present in
    /// <paramref name="extractedRoots"/> is skipped (e.g. an InstallMode that
    /// omitted it).
    /// </summary>
    public Task<FrameworkDeployResult> DeployAsync(
        FrameworkDeployOptions options,
        IReadOnlyDictionary<FrameworkCategoryKind, string> extractedRoots,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Both argument checks run before any progress output or filesystem change, so a missing
        // InstallPath fails without touching the machine.
        if (options == null) throw new ArgumentNullException(nameof(options));
        if (string.IsNullOrWhiteSpace(options.InstallPath))
            throw new ArgumentException("InstallPath is required.", nameof(options));

        // One result collects every host name, warning and prerequisite failure. One registrar,
        // built on the same progress sink, is shared by all unit registrations.
        var result = new FrameworkDeployResult();
        var registrar = new ServiceRegistrar(progress);
        progress?.Report($"Deploy target: instance='{options.InstanceName}' installPath='{options.InstallPath}'");
        // The account is logged before any account work, so the log shows which user every later
        // chown and unit registration uses.
        progress?.Report(
            $"[svc-account] Linux service account: " +
            $"{(string.IsNullOrWhiteSpace(options.ServiceUser) ? "<none — hosts run as root; set Deploy:ServiceUser to change this>" : options.ServiceUser)} " +
            "(recorded to the install manifest as serviceUser)");

        // The service account must exist before any host is registered.
        if (OperatingSystem.IsMacOS())
        {
            // On macOS, account handling is delegated entirely, including the nginx presence check
            // for the server profile. It can throw InstallationAbortedException before anything is
            // registered.
            EnsureMacServiceAccountAndPrivilegeRule(options, progress);
        }
        else if (!OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(options.ServiceUser))
        {
            // On other non-Windows systems the account is ensured only when one is named. The
            // asynchronous call is blocked on because DeployAsync runs synchronously throughout.
            ServiceRegistrar.EnsureSystemUserExistsAsync(options.ServiceUser).GetAwaiter().GetResult();
        }

        // Create the canonical instance subdirectories and hand the instance tree to the
        // service account before any host is registered.
        EnsureInstanceTreeOwnership(options, progress, result);

        // deployAppRoot stays null when the ApplicationService category was not extracted.
        // RegisterUpdateService, called next and before the Application.Service unit, then falls
        // back to the DLL launch shape.
        extractedRoots.TryGetValue(FrameworkCategoryKind.ApplicationService, out var deployAppRoot);

        // The Update Service is registered BEFORE the Application.Service unit.
        RegisterUpdateService(options, deployAppRoot, registrar, progress, result);

        // The Application.Service config is written before the unit is registered, so the host
        // finds its ports and bind address on first start.
        if (extractedRoots.TryGetValue(FrameworkCategoryKind.ApplicationService, out var appRoot))
        {
            var appService = options.ResolveApplicationServiceName();
            var appBin = ResolveBinary(appRoot, options.ApplicationServiceExe, options.ApplicationServiceBin);
            var appSettingsPath = Path.Combine(appRoot, "appsettings.json");
            // A blank bind address falls back to loopback, so the gate and management ports are
            // not exposed unless an address is given. A supplied address is trimmed.
            var bindAddress = string.IsNullOrWhiteSpace(options.AppServiceBindAddress)
                ? "127.0.0.1"
                : options.AppServiceBindAddress.Trim();
            progress?.Report($"Writing Application.Service config → {appSettingsPath} " +
                             $"(mode=Main:{options.IsMainInstance}, gatePort={options.AppPort}, mgmtPort={options.MgmtPort}, bind={bindAddress})");
            // Only the presence and length of the store public key are logged, never its value. A
            // blank URL or key shows as omitted.
            progress?.Report(
                "Application.Service Update block: StoreBaseUrl=" +
                (string.IsNullOrWhiteSpace(options.UpdateStoreBaseUrl)
                    ? "<omitted>"
                    : options.UpdateStoreBaseUrl) +
                ", StorePublicKeyBase64=" +
                (string.IsNullOrWhiteSpace(options.UpdateStorePublicKeyBase64)
                    ? "<omitted>"
                    : $"present (len={options.UpdateStorePublicKeyBase64.Trim().Length})"));
            // The Licensing issuer shown here comes from UpdateStoreBaseUrl, the same option
            // logged in the Update block above. For the PEM key only its presence and length are
            // shown.
            progress?.Report(
                "Application.Service Licensing block: Issuer=" +
                (string.IsNullOrWhiteSpace(options.UpdateStoreBaseUrl)
                    ? "<omitted>"
                    : options.UpdateStoreBaseUrl) +
                ", PublicKeyPem=" +
                (string.IsNullOrWhiteSpace(options.LicensingPublicKeyPem)
                    ? "absent"
                    : $"present (len={options.LicensingPublicKeyPem!.Trim().Length})"));
            // The generator receives the defaulted or trimmed bind address rather than the raw
            // option, so the file matches what was logged.
            new InstanceConfigGenerator().WriteApplicationServiceConfig(
                appSettingsPath,
                options.InstallPath,
                options.InstanceName,
                options.AppPort,
                options.MgmtPort,
                options.IsMainInstance,
                options.Environment,
                options.MainSite,
                bindAddress,
                options.FederationMainServiceUrl,
                options.FederationNodeFingerprint,
                string.Empty,
                300,
                options.UpdateStoreBaseUrl,
                options.UpdateStorePublicKeyBase64,
                options.LicensingPublicKeyPem);

            progress?.Report($"Registering Application.Service → service='{appService}' bin='{appBin}'");
            // RegisterHost adds the macOS launchd error mapping. SystemUser is null on Windows; on
            // other systems the unit runs as ServiceUser.
            RegisterHost(registrar, new ServiceRegistrar.ServiceSpec(
                Name: appService,
                DisplayName: "Lorsalin Application Service (" + options.InstanceName + ")",
                Description: "Lorsalin Application host for instance '" + options.InstanceName + "'.",
                BinaryPath: appBin,
                WorkingDirectory: appRoot,
                SystemUser: OperatingSystem.IsWindows() ? null : options.ServiceUser,
                // Kestrel binds from appsettings.json in workingDir — no ASPNETCORE_URLS override.
                Arguments: "ASPNETCORE_ENVIRONMENT=Production",
                AutoStart: true)
            {
                MemoryHigh = "3G",
                MemoryMax = "4G",
                StopTimeoutSeconds = 150,
            });
            // The name is added only after Install returned without throwing, so DeployedHosts
            // lists only units that registered.
            result.DeployedHosts.Add(appService);
        }
        else
        {
            // A missing category is a warning, not an error. The Workflow and Web steps still run.
            result.Warnings.Add("ApplicationService category not extracted — service skip.");
        }

        // Workflow.Service follows the same order as the Application.Service: write the config,
        // then register. It uses WorkflowPort and points back at AppPort.
        if (extractedRoots.TryGetValue(FrameworkCategoryKind.WorkflowService, out var wfRoot))
        {
            var workflowService = options.ResolveWorkflowServiceName();
            var workflowBin = ResolveBinary(wfRoot, options.WorkflowServiceExe, options.WorkflowServiceBin);

            var wfSettings = Path.Combine(wfRoot, "appsettings.json");
            progress?.Report($"Writing Workflow.Service config → {wfSettings} (wfPort={options.WorkflowPort}, appPort={options.AppPort})");
            // With forwarderSecret null the generator decides the secret. The returned origin is
            // logged, and when it is PreservedLegacy it becomes the rotation warning below.
            var forwarderOrigin = new InstanceConfigGenerator()
                .WriteWorkflowServiceConfig(wfSettings, options.InstallPath, options.AppPort, options.WorkflowPort, options.MainSite, forwarderSecret: null);
            progress?.Report($"Workflow.Service Security:ForwarderSecret: {forwarderOrigin}");
            if (forwarderOrigin == InstanceConfigGenerator.ForwarderSecretOrigin.PreservedLegacy)
            {
                // The warning names every key a peer might sign with, because the secret has to
                // change on both sides together or the pairing stops working.
                result.Warnings.Add(
                    "Workflow.Service Security:ForwarderSecret still carries the retired SHARED value " +
                    "every install before 2026-09-22 received; it is public (it lived in source) and was " +
                    "KEPT so the peers paired with it keep working. Rotate it by hand: write a new random " +
                    "value to Security:ForwarderSecret here AND to every peer that signs with it " +
                    "(MCP:WorkflowForwarderSecret, Application/WorkflowForwarderSecret or CR_WF_FORWARDER_SECRET).");
            }

            progress?.Report($"Registering Workflow.Service → service='{workflowService}' bin='{workflowBin}'");
            // The memory limits and the 150-second stop timeout are the same as for the
            // Application.Service unit.
            RegisterHost(registrar, new ServiceRegistrar.ServiceSpec(
                Name: workflowService,
                DisplayName: "Lorsalin Workflow Service (" + options.InstanceName + ")",
                Description: "Lorsalin Workflow host for instance '" + options.InstanceName + "'.",
                BinaryPath: workflowBin,
                WorkingDirectory: wfRoot,
                SystemUser: OperatingSystem.IsWindows() ? null : options.ServiceUser,
                // Kestrel binds from appsettings.json in workingDir — no ASPNETCORE_URLS override.
                Arguments: "ASPNETCORE_ENVIRONMENT=Production",
                AutoStart: true)
            {
                MemoryHigh = "3G",
                MemoryMax = "4G",
                StopTimeoutSeconds = 150,
            });
            result.DeployedHosts.Add(workflowService);
        }
        else
        {
            result.Warnings.Add("WorkflowService category not extracted — service skip.");
        }

        // Web.Portal steps run in order: reconcile the config, create App_Data, run the readiness
        // gate, then publish. Publishing is IIS on Windows with --iis, nothing on Windows without
        // it, and a Kestrel unit everywhere else.
        if (extractedRoots.TryGetValue(FrameworkCategoryKind.Web, out var webRoot))
        {
            progress?.Report($"Publishing Web.Portal");
            // Port pre-flight stays a warning: the port may legitimately be held by IIS/nginx.
            if (!PortUtil.IsPortAvailable(options.WebPortalHttpPort))
            {
                // The public port check only warns, since IIS or nginx may own that port
                // legitimately.
                result.Warnings.Add(
                    $"Port {options.WebPortalHttpPort} already in use — assuming IIS/nginx owns it.");
            }

            // 1. Reconcile the shipped appsettings.json with this install. MUST run BEFORE
            //    the readiness check below, which reads Settings:MainPath back.
            ReconcileWebPortalConfig(webRoot, options, progress, result);
            // The App_Data folders are created before the gate even though the gate does not check
            // them, so a host that does get registered finds its log and token folders.
            EnsureWebAppDataDirectories(webRoot, progress, result);

            // 2. Readiness gate.
            var prerequisites = EvaluateWebPortalPrerequisites(webRoot, options, progress);
            // When any prerequisite fails, nothing is registered, started or bound for Web.Portal.
            // DeployAsync still runs to its end, and the failures travel in PrerequisiteFailures.
            if (!prerequisites.Satisfied)
            {
                // Record EVERY failure (not just the first) so the post-install summary
                // names all of them.
                foreach (var failure in prerequisites.Failures)
                {
                    result.PrerequisiteFailures.Add(failure);
                }
                progress?.Report(
                    $"[svc] NOT registering/starting {options.ResolveWebPortalServiceName()} — " +
                    $"{prerequisites.Failures.Count} unmet prerequisite(s); the install will abort rather than " +
                    "leave a host restarting into the same missing file.");
                // No service registration, no start, no bind.
            }
            else if (OperatingSystem.IsWindows() && !options.EnableIis)
            {
                // `--iis` was not passed: the Web tree is deployed but no IIS site is created.
                progress?.Report(
                    $"[svc] IIS NOT configured for {options.ResolveIisSiteName()} - '--iis' was not passed. " +
                    "The Web tree is deployed and the management console is unaffected (it is a child process of " +
                    "the Application Service, not an IIS site). Re-run with --iis, or publish the site yourself, " +
                    "to serve the public portal.");
                // Without --iis the Web tree stays on disk and only a warning is recorded. No IIS
                // site or app pool is touched.
                result.Warnings.Add(
                    "IIS was not configured (no --iis): the public Web.Portal front-end is not published.");
            }
            else if (OperatingSystem.IsWindows())
            {
                // Generate a 5-year self-signed certificate when the profile asks for one
                // and no certificate thumbprint is supplied.
                var customThumb = options.IisCertificateThumbprint;
                // A self-signed certificate is created only when all three hold: no thumbprint was
                // supplied, the profile asks for one, and WebPortalHttpsPort has a value.
                if (string.IsNullOrWhiteSpace(customThumb) && options.IisUseSelfSignedCert && options.WebPortalHttpsPort is int)
                {
                    try
                    {
                        // The certificate subject falls back to the machine name when no portal
                        // host name is configured.
                        var cn = string.IsNullOrWhiteSpace(options.WebPortalHostName)
                            ? Environment.MachineName
                            : options.WebPortalHostName;
                        customThumb = new SelfSignedCertGenerator().Create(cn, validityYears: 5);
                        progress?.Report($"Self-signed cert created (thumbprint {customThumb.Substring(0, 8)}…)");
                    }
                    catch (Exception ex)
                    {
                        // A failed generation leaves customThumb without a thumbprint, and the
                        // site is still created below.
                        result.Warnings.Add($"Self-signed cert generation failed: {ex.Message}");
                    }
                }

                var siteName = options.ResolveIisSiteName();
                var appPoolName = options.ResolveIisAppPoolName();
                progress?.Report($"IIS site → site='{siteName}' appPool='{appPoolName}' physicalPath='{webRoot}'");
                progress?.Report(
                    $"[svc] starting IIS:{siteName} (instance.json present, {prerequisites.PoolVersionKey}={prerequisites.PoolVersion}, " +
                    $"Current/Nugets/NugetLibs/Lorsalin.Gate resolved, Settings:MainPath → {prerequisites.InstanceRoot})");
                // BindingProtocol is passed empty and the pool identity is fixed to
                // ApplicationPoolIdentity. The configurator either creates the named site or
                // updates the existing one.
                new IisSiteConfigurator().CreateOrUpdate(new IisSiteConfigurator.IisSiteSpec(
                    SiteName: siteName,
                    AppPoolName: appPoolName,
                    PhysicalPath: webRoot,
                    HttpPort: options.WebPortalHttpPort,
                    HttpsPort: options.WebPortalHttpsPort,
                    HostName: options.WebPortalHostName,
                    BindingProtocol: "",
                    AppPoolIdentityType: "ApplicationPoolIdentity",
                    CertificateThumbprint: customThumb));
                // The IIS: prefix keeps the site apart from service unit names in DeployedHosts.
                result.DeployedHosts.Add("IIS:" + siteName);
            }
            else
            {
                // Unix: Web.Portal runs as a Kestrel host on a loopback port, fronted by
                // nginx unless the workstation profile (`--web-server none`) is chosen.
                var kestrelPort = ResolveKestrelPort(options, progress);
                var webExe = ResolveBinary(webRoot, options.WebPortalExe, options.WebPortalBin);
                var webServiceName = options.ResolveWebPortalServiceName();
                // DataProtection key ring inside the instance tree, owned by the service
                // account before the host starts.
                var keysDirectory = Path.Combine(
                    prerequisites.InstanceRoot,
                    "Settings",
                    "DataProtection-Keys");
                // The key ring folder sits under the instance Settings directory. If creating or
                // chowning it fails, only a warning is recorded and the unit is still registered.
                try
                {
                    if (!Directory.Exists(keysDirectory))
                    {
                        Directory.CreateDirectory(keysDirectory);
                        progress?.Report("[layout] DataProtection key dir created: " + keysDirectory);
                    }
                    // The chown runs even when the folder already existed, so a key ring left
                    // under another owner is handed back to ServiceUser.
                    ServiceRegistrar.ChownRecursive(options.ServiceUser, keysDirectory);
                }
                catch (Exception keysDirectoryException)
                {
                    result.Warnings.Add(
                        "Could not prepare DataProtection key directory '" + keysDirectory +
                        "': " + keysDirectoryException.Message);
                }

                // The macOS host reads the key directory from its appsettings.json. Other Unix
                // hosts get LORSALIN_DP_KEYS_DIR in the environment instead, so exactly one of the
                // two is set.
                var isMacProfile = OperatingSystem.IsMacOS();
                // On macOS the key directory is written into Web.Portal's appsettings.json;
                // elsewhere it is passed through the environment below.
                if (isMacProfile)
                {
                    // This runs after ReconcileWebPortalConfig, so it edits the already reconciled
                    // file, not the packaged one.
                    WriteDataProtectionKeysDirectory(webRoot, keysDirectory, progress, result);
                }

                // Example, with kestrelPort 5081 off macOS: two double-quoted assignments, the URL
                // on loopback port 5081 followed by the key-directory variable. On macOS only the
                // URL is passed, because the key path is already in appsettings.json.
                var hostingArguments =
                    $"\"ASPNETCORE_URLS=http://127.0.0.1:{kestrelPort}\"" +
                    (isMacProfile
                        ? string.Empty
                        : $" \"LORSALIN_DP_KEYS_DIR={keysDirectory}\"");
                progress?.Report($"Web.Portal (Kestrel) → service='{webServiceName}' bin='{webExe}'");
                progress?.Report(
                    $"[svc] starting {webServiceName} (instance.json present, {prerequisites.PoolVersionKey}={prerequisites.PoolVersion}, " +
                    $"Current/Nugets/NugetLibs/Lorsalin.Gate resolved, Settings:MainPath → {prerequisites.InstanceRoot})");
                // Unlike the other units, SystemUser is passed without a Windows check, because
                // this branch runs only off Windows.
                RegisterHost(registrar, new ServiceRegistrar.ServiceSpec(
                    Name: webServiceName,
                    DisplayName: "Lorsalin Web Portal (" + options.InstanceName + ", Kestrel)",
                    Description: options.IsWebServerNone
                        ? "Lorsalin Web Portal Kestrel host (loopback, no reverse proxy)."
                        : "Lorsalin Web Portal Kestrel host (fronted by nginx).",
                    BinaryPath: webExe,
                    WorkingDirectory: webRoot,
                    SystemUser: options.ServiceUser,
                    Arguments: hostingArguments,
                    AutoStart: true)
                {
                    MemoryHigh = "3G",
                    MemoryMax = "4G",
                    StopTimeoutSeconds = 150,
                });

                // 3. Deploy the nginx site only on the server profiles; the workstation
                //    profile serves loopback directly.
                if (options.IsWebServerNone)
                {
                    // In the workstation profile the loopback Kestrel port is the portal's only
                    // entry point.
                    progress?.Report(
                        $"[web] none (workstation profile) - no reverse proxy configured; Web.Portal answers on " +
                        $"http://127.0.0.1:{kestrelPort}/ and the management console on its own port.");
                }
                else
                {
                    // A failed nginx deployment aborts the install from inside DeployNginxSite,
                    // after the Kestrel unit has already been registered.
                    DeployNginxSite(options, kestrelPort, isMacProfile, progress, result);
                }
            }
        }
        else
        {
            result.Warnings.Add("Web category not extracted — portal skip.");
        }

        // Re-run the idempotent ownership pass as the last filesystem step, so paths the
        // host registrations created above are covered too.
        EnsureInstanceTreeOwnership(options, progress, result);

        // Success is set whenever execution reaches this point, including when warnings or
        // prerequisite failures were recorded. Success alone therefore does not show whether
        // Web.Portal was published.
        result.Success = true;
        return Task.FromResult(result);
    }

    /// <summary>
    /// Create the canonical instance subdirectories and, on Unix, hand the whole instance
    /// tree to the service account.
    /// </summary>
    private static void EnsureInstanceTreeOwnership(
        FrameworkDeployOptions options,
        IProgress<string>? progress,
        FrameworkDeployResult result)
    {
        // The instance root is built as InstallPath/Apps/Instance/InstanceName. The prerequisite
        // check and the config reconciliation build it with the same formula, and the MainPath
        // comparison depends on that match.
        var instanceRoot = Path.Combine(options.InstallPath, "Apps", "Instance", options.InstanceName);
        if (!Directory.Exists(instanceRoot))
        {
            // A missing root is not an error, but both calls from DeployAsync return early here
            // and each adds its own warning, so the warning appears twice.
            result.Warnings.Add(
                "Instance root '" + instanceRoot + "' not found at deploy time — directory provisioning and chown skipped; " +
                "ownership must be fixed by the caller once the tree exists.");
            return;
        }

        // Only subdirectories that are missing are created and reported, so a repeated call is
        // quiet and changes nothing.
        foreach (var subdirectory in InstanceSubdirectories)
        {
            var path = Path.Combine(instanceRoot, subdirectory);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                progress?.Report("[layout] instance dir created: " + path);
            }
        }

        // On Windows the method stops after creating the folders, since there is no POSIX owner to
        // set.
        if (OperatingSystem.IsWindows())
        {
            progress?.Report("[layout] instance tree ready: " + instanceRoot + " (Windows — no ownership change needed)");
            return;
        }

        progress?.Report($"[layout] chown -R {options.ServiceUser}:{options.ServiceUser} → {instanceRoot} " +
                         $"({InstanceSubdirectories.Length} canonical subdirectories present)");
        // The whole root is chowned recursively, covering files the earlier steps wrote.
        // Exceptions from this call are not caught and leave DeployAsync.
        ServiceRegistrar.ChownRecursive(options.ServiceUser, instanceRoot);
    }

    /// <summary>
    /// macOS: verify nginx for the server profile, ensure the service account exists and
    /// provision the sudoers rule that lets it control its own launchd jobs.
    /// </summary>
    private static void EnsureMacServiceAccountAndPrivilegeRule(FrameworkDeployOptions options, IProgress<string>? progress)
    {
        // The nginx check runs before any account work, so a server-profile install on a Mac
        // without nginx aborts with WebServerMissing before anything changes.
        if (!options.IsWebServerNone)
        {
            var nginxPaths = NginxPaths.Resolve();
            if (!nginxPaths.Available)
            {
                throw new InstallationAbortedException(
                    SetupErrorCode.WebServerMissing,
                    "--web-server nginx was requested but no Homebrew nginx was found on this Mac. " +
                    "Install it ('brew install nginx') and re-run, or install the workstation profile with " +
                    "--web-server none. Setup does not install a web server itself.");
            }
            progress?.Report($"[web] nginx found: binary='{nginxPaths.Binary}' confDir='{nginxPaths.ConfDirectory}' (server profile)");
        }

        // The name is trimmed before every comparison and lookup. A null or blank name means the
        // launchd jobs run as root, and no sudoers rule is made.
        var account = options.ServiceUser?.Trim();
        if (string.IsNullOrWhiteSpace(account))
        {
            progress?.Report("[svc-account] no service account configured - launchd jobs run as root; no sudoers rule is provisioned.");
            return;
        }

        // Only the exact, case-sensitive role account name checked here is created or ensured, and
        // its uid and gid are logged.
        if (string.Equals(account, "_lorsalin", StringComparison.Ordinal))
        {
            var (uid, gid) = MacServiceAccount.Ensure(account, s => progress?.Report(s));
            progress?.Report($"[svc-account] macOS role account '{account}' uid={uid} gid={gid}");
        }
        else
        {
            // Any other account must already exist. Setup never creates it and throws
            // InvalidOperationException rather than register units under a missing user.
            if (!MacServiceAccount.Exists(account))
            {
                throw new InvalidOperationException(
                    $"macOS service account '{account}' does not exist. Setup creates only the server-profile role " +
                    "account '_lorsalin'; name an existing account with --service-user <name>.");
            }
            progress?.Report($"[svc-account] macOS account '{account}' exists " +
                             $"(primary group '{MacServiceAccount.ReadPrimaryGroupName(account)}') - verified, not created.");
        }

        // The rule covers all four launchd labels of this instance, under the same resolved names
        // the units are registered with.
        var labels = new[]
        {
            options.ResolveApplicationServiceName(),
            options.ResolveWorkflowServiceName(),
            options.ResolveWebPortalServiceName(),
            options.ResolveUpdateServiceName()
        };
        // A provisioning failure is only logged, not thrown. It is not added to result.Warnings,
        // because this method does not receive the result, and the install continues.
        try
        {
            var rulePath = LorsalinSudoersRule.Provision(account, options.InstanceName, labels, s => progress?.Report(s));
            progress?.Report($"[privilege] sudoers rule for '{account}' -> {rulePath} ({labels.Length} launchd label(s))");
        }
        catch (Exception ex)
        {
            progress?.Report(
                $"[warn][privilege] sudoers rule for '{account}' could NOT be provisioned ({ex.Message}) - the hosts " +
                "run, but service start/stop and self-update from the console will be refused until " +
                LorsalinSudoersRule.RulePath(options.InstanceName) + " exists.");
        }
    }

    /// <summary>
    /// Register a host unit; on macOS a launchd failure aborts the install with a
    /// structured error.
    /// </summary>
    private static void RegisterHost(ServiceRegistrar registrar, ServiceRegistrar.ServiceSpec spec)
    {
        // Off macOS, exceptions from the registrar pass through unchanged.
        if (!OperatingSystem.IsMacOS())
        {
            registrar.Install(spec);
            return;
        }

        try
        {
            registrar.Install(spec);
        }
        catch (InstallationAbortedException)
        {
            // An existing structured abort is rethrown as is, so its own error code is not
            // replaced by LaunchdBootstrapFailed.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is wrapped together with the plist path and a launchctl print
            // hint, and the original is kept as the inner exception.
            throw new InstallationAbortedException(
                SetupErrorCode.LaunchdBootstrapFailed,
                $"launchd could not load '{spec.Name}' ({LaunchdPaths.PlistPath(spec.Name)}): {ex.Message} " +
                $"Inspect with: sudo launchctl print system/{spec.Name}",
                ex);
        }
    }

    /// <summary>
    /// The complete per-instance directory layout every host expects to find.
    /// </summary>
    private static readonly string[] InstanceSubdirectories =
    {
        "Applications", "Cache", "Downloads", "Logs", "Settings", "Sites", "Version"
    };

    /// <summary>
    /// The host trees that every host running as a dedicated account must own.
    /// </summary>
    public static IReadOnlyList<string> ResolveHostTrees(string installPath)
    {
        // A null installPath becomes empty, so the four trees come back as relative paths instead
        // of throwing.
        var root = installPath ?? string.Empty;
        // The order is Application Service, Workflow Service, Web, then the Update Service
        // directory from UpdateServiceLayout. Both ownership helpers walk this same list.
        return new[]
        {
            Path.Combine(root, "Services", "Application Service"),
            Path.Combine(root, "Services", "Workflow Service"),
            Path.Combine(root, "Web"),
            UpdateServiceLayout.ResolveDirectory(root)
        };
    }

    /// <summary>
    /// `chown -R` every host tree back to <paramref name="serviceUser"/> once the provisioner
    /// has finished writing into it. <paramref name="stage"/> names WHEN in the pipeline the
    /// reconciliation ran, so a missed chown is traceable to a specific step in the log.
    /// </summary>
    public static void EnsureHostTreeOwnership(
        string installPath,
        string serviceUser,
        string stage,
        IProgress<string>? progress)
    {
        // The method does nothing on Windows or for a blank account, so callers can invoke it
        // unconditionally.
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(serviceUser))
        {
            return;
        }

        foreach (var tree in ResolveHostTrees(installPath))
        {
            // Trees that were never deployed are skipped without a message.
            if (!Directory.Exists(tree))
            {
                continue;
            }

            // Each tree is handled independently. A failed chown on one is reported with the
            // manual command, and the loop moves on to the next tree.
            try
            {
                ServiceRegistrar.ChownRecursive(serviceUser, tree);
                progress?.Report($"[owner:{stage}] " +
                                 $"chown -R {serviceUser}:{serviceUser} -> {tree} (host tree)");
            }
            catch (Exception ex)
            {
                // Non-fatal: reported with the manual remedy.
                progress?.Report($"[warn][owner:{stage}] " +
                                 $"chown -R {serviceUser}:{serviceUser} '{tree}' FAILED: {ex.Message} " +
                                 $"- the host running as '{serviceUser}' may be unable to rewrite its own " +
                                 $"appsettings.json (a framework apply then fails with " +
                                 $"\"Access to the path ... is denied\"). " +
                                 $"Re-run manually: chown -R {serviceUser}:{serviceUser} '{tree}'");
            }
        }
    }

    /// <summary>
    /// Walk every host tree and report any entry whose owner differs from
    /// <paramref name="serviceUser"/>. Returns the foreign-owned paths.
    /// </summary>
    public static IReadOnlyList<string> VerifyHostTreeOwnership(
        string installPath,
        string serviceUser,
        IProgress<string>? progress)
    {
        // Every foreign-owned path is collected, but only the first MaxReportedOwnershipMismatches
        // are logged one by one.
        var mismatches = new List<string>();
        // On Windows there are no POSIX owners to measure, and an empty account cannot
        // be checked with `! -user`.
        if (OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(serviceUser))
        {
            return mismatches;
        }

        var treesVerified = 0;
        foreach (var tree in ResolveHostTrees(installPath))
        {
            if (!Directory.Exists(tree))
            {
                continue;
            }

            treesVerified++;
            // An unverified scan counts as neither clean nor dirty. It adds nothing to mismatches
            // and is reported separately, with the find command to run by hand.
            var scan = FindForeignOwnedFiles(tree, serviceUser);
            if (!scan.Verified)
            {
                progress?.Report($"{OwnershipWarningPrefix} ownership of '{tree}' could NOT be verified ({scan.Reason}) " +
                                 $"- this is not a clean result, it is an unmeasured one. " +
                                 $"Check by hand: find '{tree}' ! -user {serviceUser}");
                continue;
            }
            foreach (var (filePath, owner) in scan.Offenders)
            {
                mismatches.Add(filePath);
                // Example: with 14 offenders across all trees, paths 1 to 10 each get a warning
                // line, and the summary below reports 4 further files. The cap counts across all
                // trees, not per tree.
                if (mismatches.Count <= MaxReportedOwnershipMismatches)
                {
                    progress?.Report($"{OwnershipWarningPrefix} file='{filePath}' owner='{owner}' " +
                                     $"expectedOwner='{serviceUser}' " +
                                     $"- the host runs as '{serviceUser}' and cannot write this file; a framework apply " +
                                     $"fails with \"Access to the path ... is denied\". " +
                                     $"Fix: chown {serviceUser}:{serviceUser} '{filePath}'");
                }
            }
        }

        if (mismatches.Count > MaxReportedOwnershipMismatches)
        {
            progress?.Report($"{OwnershipWarningPrefix} {mismatches.Count - MaxReportedOwnershipMismatches} further " +
                             $"file(s) with the wrong owner were not listed individually; expectedOwner='{serviceUser}'.");
        }
        else if (mismatches.Count == 0 && treesVerified > 0)
        {
            // A clean instance must be VISIBLY clean.
            progress?.Report($"[owner:verify] {treesVerified} host tree(s) verified: every file is owned by '{serviceUser}' " +
                             $"(0 foreign-owned files).");
        }
        // The returned list holds every offender, uncapped, in tree order.
        return mismatches;
    }

    /// <summary>
    /// All entries under <paramref name="tree"/> (files + directories) whose owner is not
    /// <paramref name="serviceUser"/>, as path/owner pairs.
    ///
    /// <c>Verified</c> is FALSE whenever the walk itself did not run (launch failure, or a
    /// find that exited non-zero without producing any output).
    /// </summary>
    private static (bool Verified, List<(string Path, string Owner)> Offenders, string Reason) FindForeignOwnedFiles(string tree, string serviceUser)
    {
        // The tuple always carries a list instance, even on the failure paths.
        var offenders = new List<(string Path, string Owner)>();
        try
        {
            // find is launched directly with UseShellExecute off, which is what allows
            // ArgumentList to pass each argument without shell quoting.
            var startInfo = new System.Diagnostics.ProcessStartInfo("find")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Arguments are passed one by one, never through a shell.
            startInfo.ArgumentList.Add(tree);
            // The predicate is "find TREE ! -user USER". It matches every file and directory whose
            // owner is not USER, TREE itself included.
            startInfo.ArgumentList.Add("!");
            startInfo.ArgumentList.Add("-user");
            startInfo.ArgumentList.Add(serviceUser);
            // BSD find on macOS has no -printf, so stat -f with a path|owner format prints each
            // match, batched by the + terminator. On Linux, -printf produces the same path|owner
            // shape.
            if (OperatingSystem.IsMacOS())
            {
                startInfo.ArgumentList.Add("-exec");
                startInfo.ArgumentList.Add("stat");
                startInfo.ArgumentList.Add("-f");
                startInfo.ArgumentList.Add("%N|%Su");
                startInfo.ArgumentList.Add("{}");
                startInfo.ArgumentList.Add("+");
            }
            else
            {
                startInfo.ArgumentList.Add("-printf");
                // The \\n in C# is a literal backslash-n, which find's -printf turns into a
                // newline.
                startInfo.ArgumentList.Add("%p|%u\\n");
            }

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null)
            {
                return (false, offenders, "process could not be started");
            }

            // Both streams are read to the end before WaitForExit, standard error alongside
            // standard output, so the child cannot block on a full pipe buffer.
            var stderrRead = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = stderrRead.GetAwaiter().GetResult();
            process.WaitForExit();

            if (process.ExitCode != 0 && string.IsNullOrWhiteSpace(stdout))
            {
                // find exits non-zero on permission-denied ENTRIES while still printing the
                // rest, so only a run that produced no output at all is treated as failed.
                return (false, offenders, $"find exited {process.ExitCode}: {stderr.Trim()}");
            }
            // Each line is split at its last |, so a path containing | stays whole. For example, a
            // line ending in |root gives owner root and everything before it as the path. A line
            // whose only | is at the start is dropped, since sep must be positive.
            foreach (var rawLine in stdout.Split('\n'))
            {
                var line = rawLine.Trim('\r', ' ');
                if (line.Length == 0) continue;
                var sep = line.LastIndexOf('|');
                if (sep > 0)
                {
                    offenders.Add((line.Substring(0, sep), line.Substring(sep + 1)));
                }
            }
            // Verified is true even when find exited non-zero but printed output. Entries it could
            // not read then simply do not appear as offenders.
            return (true, offenders, string.Empty);
        }
        catch (Exception ex)
        {
            // Any exception becomes an unverified result with its message as Reason, including
            // failing to start find at all.
            return (false, offenders, ex.Message);
        }
    }

    /// <summary>
    /// Register the Update Service: an independent sibling host unit outside the
    /// Application.Service root, so it can stop, replace and restart the
    /// Application.Service without stopping itself. See <see cref="UpdateServiceLayout"/>.
    /// </summary>
    private static void RegisterUpdateService(
        FrameworkDeployOptions options,
        string? appRoot,
        ServiceRegistrar registrar,
        IProgress<string>? progress,
        FrameworkDeployResult result)
    {
        var updateService = options.ResolveUpdateServiceName();
        // The working directory comes from UpdateServiceLayout, the same path ResolveHostTrees
        // lists, so the ownership passes cover it.
        var workingDir = UpdateServiceLayout.ResolveDirectory(options.InstallPath);

        try
        {
            // Create the directory empty; the payload is a run-time copy.
            if (!Directory.Exists(workingDir))
            {
                Directory.CreateDirectory(workingDir);
                progress?.Report($"[layout] update service dir created (empty — payload is a run-time copy): {workingDir}");
            }

            // The binary shape is resolved before the ports. A payload with no launchable form
            // throws here and lands in the catch below, so no unit is registered.
            var binaryPath = ResolveUpdateServiceBinary(options, appRoot, workingDir, progress);
            var ports = ResolveUpdateServicePorts(options, progress, result);

            // payloadPresent is false on a fresh install, because the directory was only just
            // created empty.
            progress?.Report(
                $"[update-svc] registering '{updateService}' workingDir='{workingDir}' bin='{binaryPath}' " +
                $"payloadPresent={File.Exists(binaryPath)} autoStart=false " +
                $"gatePort={ports.Gate} mgmtUiPort={ports.ManagementUi} mgmtServicePort={ports.ManagementService} " +
                $"startType=Manual (the Application Service produces the payload and starts this unit)");

            // AutoStart is false, and the timeouts are longer than for the other units: 300
            // seconds to stop and 180 to start. The ports reach the host through the Arguments
            // environment string.
            registrar.Install(new ServiceRegistrar.ServiceSpec(
                Name: updateService,
                DisplayName: "Lorsalin Update Service (" + options.InstanceName + ")",
                Description: "Lorsalin update supervisor for instance '" + options.InstanceName + "'. " +
                             "Runs from its own directory and its own cgroup so it can stop, replace and restart " +
                             "the Application Service without stopping itself.",
                BinaryPath: binaryPath,
                WorkingDirectory: workingDir,
                SystemUser: OperatingSystem.IsWindows() ? null : options.ServiceUser,
                Arguments: BuildUpdateServiceEnvironment(ports),
                AutoStart: false)
            {
                StopTimeoutSeconds = 300,
                StartTimeoutSeconds = 180,
            });

            if (OperatingSystem.IsWindows() && progress != null)
            {
                // The SCM registration carries no environment block.
                progress.Report(
                    $"[update-svc][windows] the environment overrides are NOT applied by the SCM registration " +
                    $"(sc.exe carries no environment): the copied appsettings must " +
                    $"carry gate port {ports.Gate} and Settings:Mode:Management:StartType=Manual " +
                    $"itself, or set them per-service under " +
                    $"HKLM\\SYSTEM\\CurrentControlSet\\Services\\{updateService}\\Environment.");
            }

            result.DeployedHosts.Add(updateService);
        }
        catch (Exception ex)
        {
            // Not fatal to the install, but a loud warning: without the unit there is no
            // independent update supervisor.
            var message =
                $"Update Service '{updateService}' could not be registered ({ex.Message}) — the instance " +
                $"installs and runs, but it has no independent update supervisor until the unit exists. " +
                $"Re-run the installer, or register it by hand against '{workingDir}'.";
            // The same text goes to Warnings and to the progress log, so it shows both in the
            // summary and in the live output.
            result.Warnings.Add(message);
            progress?.Report($"[warn][update-svc] {message}");
        }
    }

    /// <summary>
    /// The Update Service's environment overrides. Each key is an ASP.NET Core
    /// double-underscore → colon configuration path.
    /// </summary>
    private static string BuildUpdateServiceEnvironment(UpdateServicePorts ports)
    {
        return
            "\"ASPNETCORE_ENVIRONMENT=Production\" " +
            $"\"Kestrel__Endpoints__Http__Url=http://127.0.0.1:{ports.Gate}\" " +
            $"\"Settings__Mode__Management__UIPort={ports.ManagementUi}\" " +
            $"\"Settings__Mode__Management__ServicePort={ports.ManagementService}\" " +
            // Manual, so Application.Service — not the OS — owns the first child start.
            "\"Settings__Mode__Management__StartType=Manual\"";
    }

    /// <summary>
    /// The three ports the Update Service binds.
    /// </summary>
    private sealed record UpdateServicePorts(int Gate, int ManagementUi, int ManagementService);

    /// <summary>
    /// Outcome of the Web.Portal readiness check.
    /// </summary>
    private sealed record WebPortalPrerequisites(
        bool Satisfied,
        string PoolVersion,
        string PoolVersionKey,
        string InstanceRoot,
        List<string> Failures);

    /// <summary>
    /// Picks three distinct ports by searching upward from UpdateServicePortStart, default 5100.
    /// The first pass takes only ports proven free; the fallback pass takes ports by value alone.
    /// </summary>
    private static UpdateServicePorts ResolveUpdateServicePorts(
        FrameworkDeployOptions options,
        IProgress<string>? progress,
        FrameworkDeployResult result)
    {
        // The upper limit of 65475 keeps the whole 60-port probe window valid, since 65475 + 59 =
        // 65534.
        var portStart = options.UpdateServicePortStart ?? 5100;
        if (portStart is < 1024 or > 65_475)
        {
            progress?.Report(
                $"[warn][update-svc] Deploy:UpdateServicePortStart={portStart} is outside the usable " +
                $"range [1024, 65475] — falling back to 5100.");
            portStart = 5100;
        }

        // The three instance ports are excluded by value: they are not bound yet at this
        // point in the deploy, so a probe alone would not see them.
        const int ProbeAttempts = 60;
        var instancePorts = new[] { options.AppPort, options.WorkflowPort, options.MgmtPort };
        var chosen = new List<int>(3);
        // The loop stops after three picks or 60 candidates. Example: start 5100, AppPort 5101,
        // everything else free → gate 5100, mgmtUi 5102, mgmtService 5103.
        for (var offset = 0; offset < ProbeAttempts && chosen.Count < 3; offset++)
        {
            var candidate = portStart + offset;
            if (candidate > 65_535)
            {
                break;
            }
            if (!instancePorts.Contains(candidate) &&
                PortUtil.IsPortAvailable(candidate))
            {
                chosen.Add(candidate);
            }
        }

        // The fallback restarts at portStart and accepts, without probing, any port that is
        // neither an instance port nor already chosen. It can therefore pick a port another
        // process holds.
        if (chosen.Count < 3)
        {
            // Degrade rather than abort: fill the remaining slots with the next ports that
            // are not instance ports, and say plainly that they were not proven free.
            var candidate = portStart;
            while (chosen.Count < 3)
            {
                // With portStart at most 65475 and only three instance ports to skip, at least 58
                // values remain below 65536, so the loop fills three slots before this guard is
                // reached.
                if (candidate > 65_535)
                {
                    break;
                }
                if (!instancePorts.Contains(candidate) && !chosen.Contains(candidate))
                {
                    chosen.Add(candidate);
                }
                candidate++;
            }

            // The warning names the searched window, for example [5100, 5159] for start 5100, and
            // the ports actually used.
            result.Warnings.Add(
                $"Fewer than 3 free ports in [{portStart}, {portStart + ProbeAttempts - 1}] for the Update " +
                $"Service; it was registered on {string.Join(", ", chosen)} without all of them " +
                "being proven free. The unit is registered STOPPED, so nothing is broken now - but if the update " +
                "supervisor fails to bind, set Deploy:UpdateServicePortStart to a free range and re-run the installer.");
        }

        progress?.Report(
            $"[update-svc] ports gate={chosen[0]} mgmtUi={chosen[1]} mgmtService={chosen[2]} " +
            $"(searched from {portStart}; instance ports {string.Join("/", instancePorts)} excluded by value, " +
            $"not by probe - they are not bound yet at this point in the deploy)");

        // Position fixes the role: the first pick is the gate port, the second the management UI
        // port, the third the management service port.
        return new UpdateServicePorts(chosen[0], chosen[1], chosen[2]);
    }

    private static string ResolveUpdateServiceBinary(
        FrameworkDeployOptions options,
        string? appRoot,
        string workingDir,
        IProgress<string>? progress)
    {
        // On Windows the apphost name in the working directory is returned without any existence
        // check.
        if (OperatingSystem.IsWindows())
        {
            var winPath = Path.Combine(workingDir, options.ApplicationServiceExe);
            progress?.Report($"[update-svc-bin] shape=apphost path={winPath} reason=windows");
            return winPath;
        }

        // Unix: use the apphost when the extracted payload carries an executable one,
        // otherwise fall back to the host DLL via `dotnet <dll>`.
        var dllPath = Path.Combine(workingDir, options.ApplicationServiceBin + ".dll");
        // Without an extracted Application Service root there is nothing to inspect, so the DLL
        // form in the working directory is assumed.
        if (string.IsNullOrWhiteSpace(appRoot))
        {
            progress?.Report($"[update-svc-bin] shape=dotnet-dll path={dllPath} reason=no-app-root");
            return dllPath;
        }
        // The check looks at the extracted payload in appRoot, but the returned path points into
        // the working directory, where the run-time copy places the files.
        var sourceApphost = Path.Combine(appRoot, options.ApplicationServiceBin);
        if (Lorsalin.Common.HostRuntime.HostLaunchCore.IsExecutable(sourceApphost))
        {
            var apphostPath = Path.Combine(workingDir, options.ApplicationServiceBin);
            progress?.Report($"[update-svc-bin] shape=apphost path={apphostPath} reason=executable");
            return apphostPath;
        }
        // verdict feeds both the log reason and the exception text. It is not-executable when the
        // file exists but IsExecutable rejected it, and missing otherwise.
        var verdict = File.Exists(sourceApphost) ? "not-executable" : "missing";
        var dllWitness = sourceApphost + ".dll";
        if (!File.Exists(dllWitness))
        {
            // Neither apphost nor host DLL.
            progress?.Report($"[update-svc-bin] shape=none path={dllWitness} reason=missing");
            // This throw makes RegisterUpdateService skip the unit and record a warning, instead
            // of registering a path that cannot launch.
            throw new InvalidOperationException(
                $"The extracted Application Service payload at '{appRoot}' offers no launchable " +
                $"form of '{options.ApplicationServiceBin}': the apphost '{sourceApphost}' is {verdict} and '{dllWitness}' " +
                $"does not exist. The Update Service unit is NOT registered rather than pointed at a path " +
                $"that cannot start — re-extract the ApplicationService package and re-run the installer.");
        }
        // Example: the apphost exists but is not executable and the DLL exists → the .dll path in
        // the working directory is returned with reason=not-executable.
        progress?.Report($"[update-svc-bin] shape=dotnet-dll path={dllPath} reason={verdict}");
        return dllPath;
    }

    /// <summary>
    /// The hosted Web.Portal is started ONLY on evidence it can configure itself:
    /// Settings:MainPath resolving into this install's instance root, instance.json
    /// present with a pool version from <c>Framework.Version</c>, else
    /// <c>Portal.Version</c>, and the framework pool carrying the gate assembly.
    /// </summary>
    private static WebPortalPrerequisites EvaluateWebPortalPrerequisites(
        string webRoot,
        FrameworkDeployOptions options,
        IProgress<string>? progress)
    {
        // Every check runs and appends to one list, so all failures are reported together instead
        // of stopping at the first.
        var failures = new List<string>();
        var instanceRoot = Path.Combine(options.InstallPath, "Apps", "Instance", options.InstanceName);

        // --- Settings:MainPath as it now sits in the shipped appsettings.json ---
        var shippedConfig = Path.Combine(webRoot, "appsettings.json");
        string? mainPath = null;
        try
        {
            // This reads the file ReconcileWebPortalConfig has just written, so it checks the
            // reconciled MainPath, not the packaged one.
            if (File.Exists(shippedConfig))
            {
                var doc = JsonNode.Parse(File.ReadAllText(shippedConfig));
                var settings = doc?["Settings"] as JsonObject;
                // A non-string MainPath makes GetValue throw and is reported as a config that
                // could not be read back.
                mainPath = settings?["MainPath"]?.GetValue<string>();
            }
            else
            {
                failures.Add($"Web.Portal config '{shippedConfig}' does not exist");
            }
        }
        catch (Exception ex)
        {
            failures.Add($"Web.Portal config '{shippedConfig}' could not be read back: {ex.Message}");
        }

        // A missing file yields only the does-not-exist failure. An unreadable file that exists
        // yields both the read failure and this not-configured failure, because mainPath stays
        // null.
        if (File.Exists(shippedConfig) && string.IsNullOrWhiteSpace(mainPath))
        {
            failures.Add("Settings:MainPath is not configured in '" + shippedConfig + "' (Web.Portal aborts on this before it opens a socket)");
        }
        else if (!string.IsNullOrWhiteSpace(mainPath))
        {
            // Combining with .. and calling GetFullPath goes one level up. Example:
            // '/x/Apps/Instance/Main/Applications/' resolves to '/x/Apps/Instance/Main', which
            // must equal instanceRoot once a trailing separator is ignored. The comparison is
            // ordinal, so a case difference fails.
            var mainPathResolvedDirectory = Path.GetFullPath(Path.Combine(mainPath!, ".."));
            if (!string.Equals(mainPathResolvedDirectory.TrimEnd(Path.DirectorySeparatorChar),
                               instanceRoot.TrimEnd(Path.DirectorySeparatorChar),
                               StringComparison.Ordinal))
            {
                failures.Add($"Settings:MainPath '{mainPath}' resolves to '{mainPathResolvedDirectory}', " +
                             $"not to this install's instance root '{instanceRoot}' — Web.Portal would look for " +
                             $"instance.json in the wrong tree");
            }
        }

        // --- instance.json ---
        var versionDirectory = Path.Combine(instanceRoot, "Version");
        var instanceConfiguration = Path.Combine(versionDirectory, "instance.json");
        string resolvedPoolVersion = string.Empty;
        // The key starts as Framework.Version and switches to Portal.Version only when the first
        // is empty, so later messages name the key actually read.
        var poolVersionKey = "Framework.Version";
        if (!File.Exists(instanceConfiguration))
        {
            failures.Add(
                $"instance configuration '{instanceConfiguration}' has not been written yet " +
                $"(Hosts/Lorsalin.Web.Portal/InstanceConfiguration.cs:39-40 throws FileNotFoundException on this)");
        }
        else
        {
            try
            {
                var instanceConfigNode = JsonNode.Parse(File.ReadAllText(instanceConfiguration));
                var framework = instanceConfigNode?["Framework"] as JsonObject;
                resolvedPoolVersion = framework?["Version"]?.GetValue<string>() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(resolvedPoolVersion))
                {
                    var portal = instanceConfigNode?["Portal"] as JsonObject;
                    resolvedPoolVersion = portal?["Version"]?.GetValue<string>() ?? string.Empty;
                    poolVersionKey = "Portal.Version";
                }
                if (string.IsNullOrWhiteSpace(resolvedPoolVersion))
                {
                    failures.Add(
                        $"'{instanceConfiguration}' carries neither Framework.Version nor Portal.Version, " +
                        $"so nothing names the framework pool to load " +
                        $"(InstanceConfiguration.cs:48-49 throws InvalidOperationException on this)");
                }
            }
            catch (Exception ex)
            {
                // Parse errors and non-string Version values both end up here.
                failures.Add($"'{instanceConfiguration}' is not parsable JSON: {ex.Message}");
            }
        }

        // --- the framework pool the instance points at must still EXIST on disk --------
        if (!string.IsNullOrWhiteSpace(resolvedPoolVersion))
        {
            // The pool is checked only when a version was found; without one, an earlier failure
            // already explains the problem.
            var poolRoot = Path.Combine(versionDirectory, "Current", "Nugets", "NugetLibs");
            var gateDirectory = Path.Combine(poolRoot, "Lorsalin.Gate");
            // The gate assembly is searched recursively because it sits under a per-version
            // subdirectory of Lorsalin.Gate.
            var gateAssemblyPresent = Directory.Exists(poolRoot) && Directory.Exists(gateDirectory) &&
                Directory.GetFiles(gateDirectory, "Lorsalin.Gate.dll",
                    SearchOption.AllDirectories).Length > 0;
            if (!gateAssemblyPresent)
            {
                failures.Add(
                    $"the instance framework pool does not carry " +
                    $"Lorsalin.Gate.dll — expected it under '{gateDirectory}\\{{version}}\\'. " +
                    $"This is the pool the hosts load from; {poolVersionKey}='{resolvedPoolVersion}' in '{instanceConfiguration}' " +
                    $"says a framework release was installed, so either the framework category did not land or its NuGet " +
                    $"payload was not expanded. Do NOT go looking in Version/Current/Framework — that pool is retired and a " +
                    $"fresh install never creates it");
            }
        }

        // Every failure is logged before returning, and the same list instance is handed back in
        // the record.
        if (failures.Count > 0)
        {
            foreach (var failure in failures)
            {
                progress?.Report("[svc][prereq] UNMET: " + failure);
            }
            // PoolVersion and InstanceRoot are returned even on failure, but DeployAsync uses them
            // only on the success paths.
            return new WebPortalPrerequisites(false, resolvedPoolVersion, poolVersionKey, instanceRoot, failures);
        }

        progress?.Report(
            $"[svc][prereq] Web.Portal OK: '{instanceConfiguration}' present ({poolVersionKey}={resolvedPoolVersion}), " +
            $"Current/Nugets/NugetLibs carries Lorsalin.Gate.dll, Settings:MainPath → '{instanceRoot}'");
        return new WebPortalPrerequisites(true, resolvedPoolVersion, poolVersionKey, instanceRoot, failures);
    }

    /// <summary>
    /// Reconcile the <c>Settings</c> block of the shipped Web.Portal
    /// <c>appsettings.json</c> with the actual install. Install-owned keys are rewritten
    /// only when they differ; <c>StaticFiles</c> is filled only when absent.
    /// </summary>
    private static void ReconcileWebPortalConfig(
        string webRoot,
        FrameworkDeployOptions options,
        IProgress<string>? progress,
        FrameworkDeployResult result)
    {
        var shippedConfig = Path.Combine(webRoot, "appsettings.json");
        var instanceRoot = Path.Combine(options.InstallPath, "Apps", "Instance", options.InstanceName);

        var directorySeparator = Path.DirectorySeparatorChar;
        // MainPath, PortalPath and LogPath end with a directory separator; AppFileExtender does
        // not. The prerequisite check resolves MainPath one level up to the instance root.
        var mainPath = Path.Combine(instanceRoot, "Applications") + directorySeparator;
        var logPath = Path.Combine(webRoot, "App_Data", "Logs") + directorySeparator;
        JsonNode? root = null;
        var shippedConfigPresent = File.Exists(shippedConfig);
        // An unparseable file is replaced by a fresh object holding only Settings, so any other
        // top-level sections it had are lost when the file is written back.
        if (shippedConfigPresent)
        {
            try
            {
                root = JsonNode.Parse(File.ReadAllText(shippedConfig));
            }
            catch (Exception ex)
            {
                // Rebuild THIS package's own settings from install facts.
                result.Warnings.Add($"Web.Portal appsettings.json was unparseable ({ex.Message}) — rebuilt from install values.");
                root = null;
            }
        }
        // A missing file also starts from an empty object, and the write at the end creates the
        // file.
        root ??= new JsonObject();
        // A Settings value that is not an object, such as a string, is replaced by an empty
        // object.
        if (root["Settings"] is not JsonObject settings)
        {
            settings = new JsonObject();
            root["Settings"] = settings;
        }

        progress?.Report($"Reconciling Web.Portal config → {shippedConfig} " +
                         $"(shipped file {(shippedConfigPresent ? "present — install-owned keys rewritten" : "absent — created")})");

        // Each install-owned key is forced to a value derived from InstallPath, InstanceName,
        // webRoot or the ports. Each call logs whether it set, rewrote or kept the value.
        SetInstallOwnedValue(settings, "MainPath", mainPath, progress);
        SetInstallOwnedValue(settings, "AppFileExtender", Path.Combine(instanceRoot, "Applications"), progress);
        SetInstallOwnedValue(settings, "PortalPath", webRoot + directorySeparator, progress);
        SetInstallOwnedValue(settings, "LogPath", logPath, progress);
        // RequestSerializerPath is always forced to an empty string.
        SetInstallOwnedValue(settings, "RequestSerializerPath", string.Empty, progress);

        // Both back-end URLs point at loopback, on AppPort and WorkflowPort.
        SetInstallOwnedValue(settings, "AppServiceUrl", $"http://127.0.0.1:{options.AppPort}", progress);
        SetInstallOwnedValue(settings, "WorkflowServiceUrl", $"http://127.0.0.1:{options.WorkflowPort}", progress);

        // MainSite is written only when one is given; otherwise any value already in the file is
        // kept.
        if (!string.IsNullOrWhiteSpace(options.MainSite))
        {
            SetInstallOwnedValue(settings, "MainSite", options.MainSite, progress);
        }

        // Fill-when-absent only: a value laid down by the package is never rewritten here.
        SetDefaultIfAbsent(settings, "StaticFiles", DefaultStaticFilesSetting, progress);

        // The file is rewritten on every run, even when no key changed. A failed write is not
        // caught and ends DeployAsync.
        File.WriteAllText(shippedConfig, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A key counts as absent when it is null, non-string or blank, and then receives the default.
    /// </summary>
    private static void SetDefaultIfAbsent(JsonObject settings, string key, string value, IProgress<string>? progress)
    {
        string? existing = null;
        try { existing = settings[key]?.GetValue<string>(); } catch { /* non-string shape is treated as absent */ }
        if (!string.IsNullOrWhiteSpace(existing))
        {
            progress?.Report("[config] Settings:" + key + " already present - left as shipped");
            return;
        }
        settings[key] = value;
        progress?.Report("[config] Settings:" + key + " was absent - default written = " + value);
    }

    private static void SetInstallOwnedValue(JsonObject settings, string key, string value, IProgress<string>? progress)
    {
        string? existing = null;
        try { existing = settings[key]?.GetValue<string>(); } catch { /* non-string shape is overwritten below */ }
        if (string.Equals(existing, value, StringComparison.Ordinal))
        {
            progress?.Report("[config] Settings:" + key + " already correct = " + value);
            return;
        }
        settings[key] = value;
        progress?.Report(existing is null
            ? "[config] Settings:" + key + " set = " + value
            : $"[config] Settings:{key} rewritten: '{existing}' -> '{value}'");
    }

    /// <summary>
    /// Create the App_Data directories Web.Portal writes into.
    /// </summary>
    private static void EnsureWebAppDataDirectories(string webRoot, IProgress<string>? progress, FrameworkDeployResult result)
    {
        // Six folders are created under webRoot/App_Data. CreateDirectory also makes missing
        // parents, so the order of the list does not matter.
        var relativeDirectories = new[]
        {
            Path.Combine("App_Data", "Logs"),
            Path.Combine("App_Data", "Logs", "Errors"),
            Path.Combine("App_Data", "Logs", "Performance"),
            Path.Combine("App_Data", "Logs", "Gates"),
            Path.Combine("App_Data", "Security", "Tokens"),
            Path.Combine("App_Data", "RequestSR")
        };
        foreach (var relativeDirectory in relativeDirectories)
        {
            var path = Path.Combine(webRoot, relativeDirectory);
            // Each folder is tried on its own, so one failure becomes a warning and the rest are
            // still created.
            try
            {
                if (Directory.Exists(path))
                {
                    continue;
                }
                Directory.CreateDirectory(path);
                progress?.Report("[layout] Web App_Data dir created: " + path);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Could not create Web App_Data directory '" + path + "': " + ex.Message);
            }
        }
    }

    /// <summary>
    /// First free loopback port for the Web.Portal Kestrel host, searched upward from
    /// the configured base.
    /// </summary>
    private static int ResolveKestrelPort(FrameworkDeployOptions options, IProgress<string>? progress)
    {
        // Searches 20 ports upward from WebPortalKestrelPort, default 5080. Example: 5080 busy and
        // 5081 free → returns 5081 and logs the substitution. If all of 5080–5099 are busy, the
        // install aborts with PortOccupied.
        const int SearchWidth = 20;
        var basePort = options.WebPortalKestrelPort ?? 5080;
        for (var offset = 0; offset < SearchWidth; offset++)
        {
            var candidate = basePort + offset;
            if (candidate > 65_535)
            {
                break;
            }
            // A port must pass both the availability probe and an actual TCP bind before it is
            // chosen.
            if (PortUtil.IsPortAvailable(candidate) && PortUtil.TryBindTcp(candidate, out _))
            {
                if (offset > 0)
                {
                    progress?.Report($"[web] Kestrel loopback port {basePort} is in use — using {candidate} instead.");
                }
                else
                {
                    progress?.Report($"[web] Kestrel loopback port {candidate}.");
                }
                return candidate;
            }
        }
        throw new InstallationAbortedException(
            SetupErrorCode.PortOccupied,
            $"No free Kestrel loopback port for Web.Portal in [{basePort}, {basePort + SearchWidth - 1}]. " +
            "Free one of them, or pass an explicit port for this instance.");
    }

    /// <summary>
    /// Returns the Windows executable name on Windows and the Unix binary name everywhere else,
    /// both under the same root.
    /// </summary>
    private static string ResolveBinary(string root, string winExe, string linuxBin)
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(root, winExe);
        }
        return Path.Combine(root, linuxBin);
    }

    private static void DeployNginxSite(FrameworkDeployOptions options, int kestrelPort, bool isMac, IProgress<string>? progress, FrameworkDeployResult result)
    {
        var siteName = InstallManifestWriter.ResolveNginxSiteName(options.InstanceName);
        // sitePath is used only in messages. On macOS it lies in the conf directory NginxPaths
        // resolves, and NginxConfigWriter writes the actual file.
        var sitePath = isMac
            ? Path.Combine(NginxPaths.Resolve().ConfDirectory, siteName + ".conf")
            : "/etc/nginx/sites-available/" + siteName + ".conf";
        progress?.Report($"nginx site → site='{siteName}' listen={options.WebPortalHttpPort} " +
                         $"upstream=127.0.0.1:{kestrelPort} conf='{sitePath}'");
        var nginx = new NginxConfigWriter();
        try
        {
            // server_name falls back to _, the nginx catch-all name, when no host name is set. The
            // site proxies to the Kestrel loopback port, with no static root or fallback path.
            nginx.CreateOrUpdate(new NginxConfigWriter.NginxSiteSpec(
                SiteName: siteName,
                ServerName: string.IsNullOrWhiteSpace(options.WebPortalHostName) ? "_" : options.WebPortalHostName,
                ListenPort: options.WebPortalHttpPort,
                UpstreamHost: "127.0.0.1",
                UpstreamPort: kestrelPort,
                RootPath: null,
                FallbackPath: null,
                CertificatePath: options.NginxCertificatePath,
                CertificateKeyPath: options.NginxCertificateKeyPath,
                UseCertbot: options.NginxUseCertbot,
                CertbotEmail: options.CertbotEmail));
        }
        catch (Exception ex)
        {
            // Every failure, whatever its cause, is mapped to PortOccupied with a hint to change
            // --web-port, and the original is kept as the inner exception.
            throw new InstallationAbortedException(
                SetupErrorCode.PortOccupied,
                $"nginx deployment failed for site '{siteName}' " +
                $"(listen port {options.WebPortalHttpPort}, conf '{sitePath}'): {ex.Message}" + Environment.NewLine +
                $"The most common cause is another process holding port {options.WebPortalHttpPort} " +
                "that the pre-flight check cannot see from inside this environment (e.g. a Windows listener under WSL2 mirrored networking). " +
                $"Re-run the installer with --web-port <n> to use a free port, " +
                $"or stop the process holding port {options.WebPortalHttpPort} and retry.", ex);
        }
        result.DeployedHosts.Add("nginx:" + siteName);
    }

    /// <summary>
    /// Write the DataProtection:KeysDirectory entry into Web.Portal's appsettings.json.
    /// </summary>
    private static void WriteDataProtectionKeysDirectory(string webRoot, string keysDirectory, IProgress<string>? progress, FrameworkDeployResult result)
    {
        var shippedConfig = Path.Combine(webRoot, "appsettings.json");
        try
        {
            JsonNode? root = null;
            // A missing file starts from an empty object, so the file is created holding only this
            // section.
            if (File.Exists(shippedConfig))
            {
                root = JsonNode.Parse(File.ReadAllText(shippedConfig));
            }
            root ??= new JsonObject();
            if (root["DataProtection"] is not JsonObject dataProtection)
            {
                dataProtection = new JsonObject();
                root["DataProtection"] = dataProtection;
            }
            string? previous = null;
            // The previous value is read only to choose between the set and rewritten log
            // messages.
            try { previous = dataProtection["KeysDirectory"]?.GetValue<string>(); } catch { /* non-string shape — overwritten below regardless */ }
            dataProtection["KeysDirectory"] = keysDirectory;
            File.WriteAllText(shippedConfig, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            progress?.Report(previous is null
                ? "[config] DataProtection:KeysDirectory set = " + keysDirectory
                : $"[config] DataProtection:KeysDirectory rewritten: '{previous}' -> '{keysDirectory}'");
        }
        catch (Exception ex)
        {
            // Any failure, in parsing or in writing, becomes a warning, and the Kestrel unit is
            // still registered afterwards.
            result.Warnings.Add($"Could not write DataProtection:KeysDirectory into '{shippedConfig}': {ex.Message} - " +
                                 "Web.Portal falls back to its built-in key-ring location.");
        }
    }
}
