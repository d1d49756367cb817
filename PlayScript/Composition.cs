/*
 * Builds the dependency-injection container for a play run. It registers settings, expression
 * resolution, the AI client, the browser engines with their Selenium drivers, the web player and
 * the command and plugin chain, then builds the provider. It also stores the provider in
 * IocContainer.ServiceProvider, so code that reaches services statically gets the same instances
 * as code that takes them through constructors. Nearly every registration is a singleton, so each
 * class is created once, when first resolved, and shared by the whole run.
 */
using Cyvovel.Infra;
using Cyvovel.Infra.Config;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.IoC;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.CSharp;
using Cyvovel.Infra.Utils.Http;
using CyvovelAI;
using CyvovelAI.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using PlayerLogic;
using PlayerLogic.Commands;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.DriverWizard;
using PlayerLogic.Interfaces.PlayerPlugins;
using PlayerLogic.Interfaces.Sap;
using PlayerLogic.Interfaces.Utils;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.PlayerPlugins;
using PlayerLogic.Utils;
using PlayerLogic.WebPlayer;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Interfaces;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils;
using PlayerLogic.WebPlayer.DriverWizard;
using PlayerLogic.WebPlayer.Playwright;
using PlayerLogic.WebPlayer.Selenium;
using PlayerLogic.WebPlayer.WebSelectors;
using SapGui;
using UserAccount;
using TelraVan;
using TelraVan.Interfaces;
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Player.PlayParameter;
using TelraVan.Rules.Reader;
using TelraVan.WebRecorder;

namespace PlayScript;

/// <summary>
/// The composition root: the classes the players and commands need, one of each for a run, with
/// the settings of the given settings file or of playersettings.json beside the program.
/// </summary>
public static class Composition
{
    /// <summary>
    /// A null settingsPath falls back to playersettings.json in AppContext.BaseDirectory. The
    /// caller owns the returned provider and disposes it (the AI tests use await using). The
    /// container disposes only the objects it created itself, not the instances handed to it
    /// ready-made below, such as the settings provider and the HttpClient.
    /// </summary>
    public static ServiceProvider Build(string settingsPath = null)
    {
        var services = new ServiceCollection();

        // Settings, the run's parameters and expressions.
        services.AddSingleton<IPlayerSettingsProvider>(new PlayerSettingsProvider(settingsPath ?? Path.Combine(AppContext.BaseDirectory, "playersettings.json")));
        services.AddSingleton<IFeatureFlagService, FeatureFlagService>();
        // The object that GetInstance returns when Build runs is registered as it is. Every
        // resolution of IPlayerAppContext then gives that one object, without calling GetInstance
        // again.
        services.AddSingleton<IPlayerAppContext>(PlayerAppContext.GetInstance());
        services.AddSingleton<IPlayParameters, PlayParameters>();
        services.AddSingleton<ICyvovelExpressionsResolver, CyvovelExpressionsResolver>();
        services.AddSingleton<IVariablesResolver, VariablesResolver>();
        services.AddSingleton<IVariablesStringFormatter, VariablesStringFormatter>();
        services.AddSingleton<IInstructionVariableHelper, InstructionVariableHelper>();
        services.AddSingleton<IInstructionExecuteManager, InstructionExecuteManager>();
        services.AddSingleton<ICSharpUtils, CSharpUtils>();
        // One HttpClient is registered under its own concrete type, so HttpClientWrapper's
        // constructor, which takes an HttpClient, gets this shared client.
        services.AddSingleton(new HttpClient());
        services.AddSingleton<IHttpClientWrapper, HttpClientWrapper>();
        // The only scoped registration. Nothing in Build creates a scope, so anything resolving it
        // from the root provider receives a single instance, like the singletons around it.
        services.AddScoped<IExcelWrapper, ExcelWrapper>();

        // AI client.
        services.AddSingleton<IAiService, AiService>();
        services.AddSingleton<IAiPromptService, AiPromptService>();
        services.AddSingleton<IUserAiAccessLevel, UserAiAccessLevelStandIn>();
        services.AddSingleton<IPlaywrightManagerService, PlaywrightManagerService>();
        services.AddSingleton<IPlaywrightHelper, PlaywrightHelper>();

        // SAP GUI: a stand-in, these machines have none.
        services.AddSingleton<SapGuiStandIn>();
        // Both interfaces are forwarded to the one SapGuiStandIn singleton through
        // GetRequiredService. Registering each interface with the class directly would give two
        // separate objects instead of one shared one.
        services.AddSingleton<ISapGuiApplication>(provider => provider.GetRequiredService<SapGuiStandIn>());
        services.AddSingleton<ISapRecorderLogic>(provider => provider.GetRequiredService<SapGuiStandIn>());

        // Browsers: the engine the settings name, Playwright or Selenium.
        services.AddSingleton<IPlaybackEngineResolver, PlaybackEngineResolver>();
        services.AddSingleton<PlaywrightBrowserProvider>();
        // The delegate is the singleton, not the engine. Each call of the Func builds a new
        // PlaywrightPlaybackEngine, but every engine gets the same PlaywrightBrowserProvider
        // singleton.
        services.AddSingleton<Func<PlaywrightPlaybackEngine>>(provider => () => new PlaywrightPlaybackEngine(provider.GetRequiredService<PlaywrightBrowserProvider>()));
        services.AddSingleton<IDynamicWebProxy, DynamicWebProxy>();
        services.AddSingleton<ICyvovelJavascriptHelper, CyvovelJavascriptHelper>();
        // This program records nothing, so the Selenium integrators get no recorder logic.
        services.AddSingleton<IChromeWebAutomationIntegrator>(provider => new ChromeSeleniumIntegrator(provider.GetRequiredService<IPlayerSettingsProvider>(),
            provider.GetRequiredService<IPlayerAppContext>(), null, provider.GetRequiredService<ICyvovelJavascriptHelper>(),
            provider.GetRequiredService<IDynamicWebProxy>(), provider.GetRequiredService<ICSharpUtils>()));
        // Mirrors the Chrome registration argument for argument, with null in the same third
        // position. It is built by a factory because the container cannot supply that null on its
        // own.
        services.AddSingleton<IEdgeWebAutomationIntegrator>(provider => new EdgeSeleniumIntegrator(provider.GetRequiredService<IPlayerSettingsProvider>(),
            provider.GetRequiredService<IPlayerAppContext>(), null, provider.GetRequiredService<ICyvovelJavascriptHelper>(),
            provider.GetRequiredService<IDynamicWebProxy>(), provider.GetRequiredService<ICSharpUtils>()));
        services.AddSingleton<IWebAutomationIntegratorsRepository, SeleniumIntegratorsRepository>();
        // The Selenium drivers the deployer finds in its driver folder, and Chrome for Testing when
        // the settings ask for it.
        services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
        services.AddSingleton<ISeleniumWebDriverHelper, SeleniumWebDriverHelper>();
        services.AddSingleton<IPatchVersionHelper, PatchVersionHelper>();
        services.AddSingleton<IBaseDriverWizard, BaseDriverWizard>();
        services.AddSingleton<IChromeDriverWizard, ChromeDriverWizard>();
        services.AddSingleton<IEdgeDriverWizard, EdgeDriverWizard>();
        services.AddSingleton<IChromeForTestingDownloader, ChromeForTestingDownloader>();
        services.AddSingleton<ISeleniumWebDriversDeployer, SeleniumWebDriversDeployer>();

        // Web player.
        services.AddSingleton<IWebRecorder, PlayOnlyWebRecorder>();
        services.AddSingleton<WebRecorderEventSimulator>();
        services.AddSingleton<IRulesReader, RulesReader>();
        services.AddSingleton<WebInstructionErrorHandler>();
        services.AddSingleton<IWebSystemMessageInstructionPlayer, WebSystemMessageInstructionPlayer>();
        services.AddSingleton<ICaptureElementInstructionPlayer, CaptureElementInstructionPlayer>();
        services.AddSingleton<ICookieInstructionPlayer, CookieInstructionPlayer>();
        services.AddSingleton<IChromeEventHandlerHelper, ChromeEventHandlerHelper>();
        services.AddSingleton<WebInstructionAIPlayer>();
        services.AddSingleton<IWebSelectorBuilder, WebSelectorBuilder>();
        services.AddSingleton<LocotaGatewayClient>();
        services.AddSingleton<WebInstructionPlayer>();
        services.AddSingleton<IWebPlayer, WebPlayer>();

        // Commands, the plugins and the instruction player.
        services.AddSingleton<ICommandsFactory, CommandsFactory>();
        services.AddSingleton<IPluginTypeCalculator, PluginTypeCalculator>();
        // PlayRunner needs a dictionary that the container cannot compose, so it is built here.
        // ActivatorUtilities fills each plugin's constructor from the provider even though the
        // plugin classes are not registered themselves. Both plugins are created once, when
        // IPlayRunner is first resolved. Only the Command and Web keys exist, so an instruction of
        // any other plugin type gets PlayRunner's error result.
        services.AddSingleton<IPlayRunner>(provider => new PlayRunner(provider.GetRequiredService<IPluginTypeCalculator>(),
            new Dictionary<PlayableScriptPluginType, IPlayerPlugin>
            {
                [PlayableScriptPluginType.Command] = ActivatorUtilities.CreateInstance<CommandPlayerPlugin>(provider),
                [PlayableScriptPluginType.Web] = ActivatorUtilities.CreateInstance<WebPlayerPlugin>(provider)
            }));
        services.AddSingleton<IInstructionPlayer, InstructionPlayer>();

        // Building constructs nothing yet: services are created on first resolution, apart from
        // the instances already passed in above.
        var serviceProvider = services.BuildServiceProvider();
        // A static slot, so every Build call replaces it. Two providers built in one process both
        // leave this pointing at whichever was built last.
        IocContainer.ServiceProvider = serviceProvider;
        return serviceProvider;
    }
}
