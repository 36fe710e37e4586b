/*
 * Builds the application's single dependency-injection container and exposes it through static
 * accessors. Every registration is a singleton, so each service is created on first request and
 * shared for the life of the provider. Initialize must run before Provider or Get is used, or they
 * throw InvalidOperationException.
 */
using TalvaTor.Studio.Core.LLM;
using TalvaTor.Studio.Core.LLM.Providers;
using TalvaTor.Studio.Modules.Config.Services;
using TalvaTor.Studio.Modules.DesktopRecorder.Services;
using TalvaTor.Studio.Modules.Recorder.Services;
using TalvaTor.Studio.Services.Api;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace TalvaTor.Studio
{
    public static class AppServices
    {
        /// <summary>
        /// Null until Initialize assigns the built provider.
        /// </summary>
        private static ServiceProvider? _provider;

        /// <summary>
        /// Fails loudly instead of returning null, so early use shows up as a clear error.
        /// </summary>
        public static ServiceProvider Provider =>
            _provider ?? throw new InvalidOperationException("AppServices has not been initialized.");

        public static void Initialize()
        {
            var sc = new ServiceCollection();

            // API clients
            sc.AddSingleton<ApiClient>();
            sc.AddSingleton<AssetsApi>();
            sc.AddSingleton<BotsApi>();
            sc.AddSingleton<RoiApi>();
            sc.AddSingleton<AiActionApi>();

            // Repositories backed by API
            sc.AddSingleton<Modules.Assets.Services.IAssetRepository, Modules.Assets.Services.AssetApiRepository>();

            // Preferences
            sc.AddSingleton<IPreferencesService, PreferencesService>();

            // Key vault (API keys per provider)
            sc.AddSingleton<IKeyVaultService, KeyVaultService>();

            // AI session history
            sc.AddSingleton<IAiHistoryStore, AiHistoryStore>();

            // Bot config
            sc.AddSingleton<IBotConfigService, BotConfigService>();

            // LLM services
            sc.AddSingleton<IEnumerable<ILLMService>>(sp =>
            {
                // All three language-model services share the one key vault instance. Anything
                // requesting IEnumerable<ILLMService> receives this same array, with OpenAI,
                // Anthropic and Gemini in that order.
                var kv = sp.GetRequiredService<IKeyVaultService>();
                return new[]
                {
                    (ILLMService)new OpenAILLMService(kv),
                    new AnthropicLLMService(kv),
                    new GeminiLLMService(kv),
                };
            });
            sc.AddSingleton<LLMRouter>();

            // Modules
            sc.AddSingleton<IRecorderService,   RecorderService>();
            sc.AddSingleton<IAnalyzerService,   AnalyzerService>();
            sc.AddSingleton<IMapperService,     MapperService>();
            sc.AddSingleton<IGeneratorService,  GeneratorService>();
            sc.AddSingleton<IBotMapService,     BotMapService>();
            sc.AddSingleton<IDesktopRecorderService, DesktopRecorderService>();
            sc.AddSingleton<IDesktopGeneratorService, DesktopGeneratorService>();

            // Building only records the registrations; the singletons above are constructed when
            // first resolved.
            _provider = sc.BuildServiceProvider();
        }

        /// <summary>
        /// Throws if the container is not initialized or if T has no registration.
        /// </summary>
        public static T Get<T>() where T : notnull
            => Provider.GetRequiredService<T>();
    }
}
