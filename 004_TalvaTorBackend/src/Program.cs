/*
 * Sets up and starts the backend web host: it registers services, applies database migrations,
 * builds the request pipeline and listens on a configured port. Each request passes through
 * static-file serving, a step that turns a session cookie into a bearer header, JWT
 * authentication, a per-request workspace membership check and rate limiting before reaching the
 * controllers. Repositories and services are singletons that share one connection factory, chosen
 * once by database provider. Background workers run next to the request pipeline and resolve the
 * same registrations.
 */
using System.Text;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.Artifacts;
using TalvaTor.Backend.Services.Preferences;
using TalvaTor.Backend.Services.Assets;
using TalvaTor.Backend.Services.Auth;
using TalvaTor.Backend.Services.Triggers;
using TalvaTor.Backend.Services.Dispatch;
using TalvaTor.Backend.Services.Libraries;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Backend.Services.Audit;
using TalvaTor.Backend.Services.Notifications;
using TalvaTor.Backend.Services.Queues;
using TalvaTor.Backend.Services.Workflows;
using TalvaTor.Backend.Services.ErrorReports;
using TalvaTor.Backend.Services.Ai;
using TalvaTor.Backend.Services.Versioning;
using TalvaTor.Backend.Workers;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
// Requests over a limit get 429 at once, because every limiter here sets QueueLimit to 0 and so
// never waits for a free permit.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.AddPolicy("webhook", httpContext =>
    {
        // Webhook calls are counted per route token, so each token gets 60 requests per minute;
        // requests with no token all share the "unknown" bucket.
        var token = httpContext.Request.RouteValues["token"]?.ToString() ?? "unknown";
        return RateLimitPartition.GetFixedWindowLimiter(token, _ => new FixedWindowRateLimiterOptions
        {
            Window = TimeSpan.FromMinutes(1),
            PermitLimit = 60,
            QueueLimit = 0
        });
    });
    options.AddPolicy("login", httpContext =>
    {
        // Login attempts are counted per client IP at 10 per minute; connections with no remote
        // address share the "unknown" partition.
        var ip = httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        return RateLimitPartition.GetFixedWindowLimiter(ip, _ => new FixedWindowRateLimiterOptions
        {
            Window = TimeSpan.FromMinutes(1),
            PermitLimit = 10,
            QueueLimit = 0
        });
    });
    // The global limiter applies to every request that reaches UseRateLimiter, on top of any named
    // policy: 300 per minute per IP. A webhook request therefore uses up one permit from its IP
    // bucket and one from its token bucket.
    options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(httpContext =>
        RateLimitPartition.GetFixedWindowLimiter(
            httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new FixedWindowRateLimiterOptions
            {
                Window = TimeSpan.FromMinutes(1),
                PermitLimit = 300,
                QueueLimit = 0
            }));
});
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(c => c.SwaggerDoc("v1", new OpenApiInfo { Title = "TalvaTor Backend API", Version = "v1" }));

// Startup fails here when no signing secret is configured, so tokens are never checked against a
// missing key.
string jwtSecret = builder.Configuration["Jwt:Secret"]
    ?? throw new InvalidOperationException("Jwt:Secret is not configured.");

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        // Claims keep their JWT names (email, role, workspace_id), which is how the controllers and
        // WorkspaceContext read them.
        options.MapInboundClaims = false;
        // Issuer and audience fall back to fixed defaults when they are not configured; tokens
        // from the token service must carry the same values or every request fails authentication.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = builder.Configuration["Jwt:Issuer"] ?? "TalvaTor",
            ValidAudience = builder.Configuration["Jwt:Audience"] ?? "TalvaTor.Frontend",
            IssuerSigningKey = new SymmetricSecurityKey(
                Encoding.UTF8.GetBytes(jwtSecret))
        };
    });

builder.Services.AddAuthorization();
// Scoped, so each request gets its own instance, which the membership middleware fills and
// controllers resolved in the same request read.
builder.Services.AddScoped<WorkspaceContext>();
// The provider is fixed when the host is built; switching databases takes a restart.
if (TalvaTor.Backend.Infrastructure.Database.DatabaseSettings.IsPostgres(builder.Configuration))
    builder.Services.AddSingleton<IDbConnectionFactory, PostgresConnectionFactory>();
else
    builder.Services.AddSingleton<IDbConnectionFactory, SqliteConnectionFactory>();
builder.Services.AddSingleton<DatabaseMigrator>();
builder.Services.AddSingleton<IRunnerRepository, RunnerRepository>();
builder.Services.AddSingleton<IRunnerGroupRepository, RunnerGroupRepository>();
builder.Services.AddSingleton<IRunnerJobRepository, RunnerJobRepository>();
builder.Services.AddSingleton<RunnerAuthService>();
builder.Services.AddSingleton<IBotRepository, BotRepository>();
builder.Services.AddSingleton<IArtifactService, ArtifactService>();
builder.Services.AddSingleton<VaultEncryptor>();
builder.Services.AddSingleton<WorkspaceSecretCrypto>();
builder.Services.AddSingleton<IAssetRepository, AssetRepository>();
builder.Services.AddSingleton<ITriggerRepository, TriggerRepository>();
builder.Services.AddSingleton<IPreferencesRepository, PreferencesRepository>();
builder.Services.AddSingleton<ILlmKeyRepository, LlmKeyRepository>();
builder.Services.AddSingleton<AiCompletionService>();
builder.Services.AddSingleton<SmtpTestService>();
builder.Services.AddSingleton<JobNotificationService>();
builder.Services.AddSingleton<BotVersionRepository>();
builder.Services.AddSingleton<AuditLogService>();
builder.Services.AddSingleton<IQueueRepository, QueueRepository>();
builder.Services.AddSingleton<IWorkflowRepository, WorkflowRepository>();
builder.Services.AddSingleton<IWorkflowExecutionRepository, WorkflowExecutionRepository>();
builder.Services.AddSingleton<IPendingExecutionRepository, PendingExecutionRepository>();
builder.Services.AddSingleton<IQueueExecutionRepository, QueueExecutionRepository>();
builder.Services.AddSingleton<JobPayloadBuilder>();
builder.Services.AddSingleton<IWorkflowExecutorService, WorkflowExecutorService>();
builder.Services.AddSingleton<IJobDispatchService, JobDispatchService>();
builder.Services.AddSingleton<ITriggerDispatchService, TriggerDispatchService>();
builder.Services.AddSingleton<IUserRepository, UserRepository>();
builder.Services.AddSingleton<IWorkspaceAuthRepository, WorkspaceAuthRepository>();
builder.Services.AddSingleton<IOwnerUsageRepository, OwnerUsageRepository>();
builder.Services.AddSingleton<JwtTokenService>();
builder.Services.AddSingleton<InviteService>();
builder.Services.AddHttpClient("cloud");
builder.Services.AddSingleton<ICloudAuthService, CloudAuthService>();
builder.Services.AddSingleton<ICloudSyncService, CloudSyncService>();
builder.Services.AddSingleton<ILibraryRepository, LibraryRepository>();
builder.Services.AddSingleton<IBotErrorReportRepository, BotErrorReportRepository>();
builder.Services.AddSingleton<IEntityVersionRepository, EntityVersionRepository>();
// Hosted services start with the host and run for its whole lifetime, apart from any HTTP request.
builder.Services.AddHostedService<JobDispatcherWorker>();
builder.Services.AddHostedService<UsageReportWorker>();
builder.Services.AddHostedService<CronSchedulerWorker>();
builder.Services.AddHostedService<EmailTriggerWorker>();
builder.Services.AddHostedService<ErrorAnalysisWorker>();

var app = builder.Build();

// Migrations finish before app.Run, so the workers and the first request see the current schema.
using (var scope = app.Services.CreateScope())
{
    var migrator = scope.ServiceProvider.GetRequiredService<DatabaseMigrator>();
    try
    {
        var config = scope.ServiceProvider.GetRequiredService<IConfiguration>();
        await migrator.MigrateAsync();
        app.Logger.LogInformation(
            "Database migrations applied ({Provider}).",
            DatabaseSettings.GetProviderLabel(config));

        // Only Development and the environment named "Test" create the seed account and workspace;
        // each value falls back to a built-in default when its configuration key is missing.
        if (app.Environment.IsDevelopment() || app.Environment.EnvironmentName == "Test")
        {
            var auth = scope.ServiceProvider.GetRequiredService<IWorkspaceAuthRepository>();
            await auth.EnsureDevSeedAsync(
                config["DevAuth:Email"] ?? "dev@devseed.example",
                config["DevAuth:Password"] ?? "dev123",
                config["DevAuth:WorkspaceId"] ?? "ws-dev",
                config["DevAuth:WorkspaceName"] ?? "Desenvolvimento");
            app.Logger.LogInformation("Dev seed verified (dev@devseed.example).");
        }
    }
    catch (Exception ex)
    {
        // A failed migration or seed is only logged as a warning and the server still starts, so
        // later database calls may fail until the connection settings are fixed.
        app.Logger.LogWarning(ex, "Could not apply migrations — check Database:Provider and ConnectionStrings.");
    }
}

// The API explorer UI is only exposed in Development.
if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

// Static and client framework files are served before authentication, so they need no token and do
// not count toward any rate limit.
app.UseBlazorFrameworkFiles();
app.UseStaticFiles();

// Sem header Authorization, usa o token do cookie de sessão como Bearer.
app.Use(async (ctx, next) =>
{
    // An explicit Authorization header always wins; the cookie is only used when that header is
    // missing and the cookie holds a non-empty value.
    if (!ctx.Request.Headers.ContainsKey("Authorization")
        && ctx.Request.Cookies.TryGetValue("norderen_session", out var session)
        && !string.IsNullOrEmpty(session))
    {
        ctx.Request.Headers.Authorization = "Bearer " + session;
    }

    await next();
});

// Authentication must run after the cookie step so the bearer handler sees the header that step
// added.
app.UseAuthentication();
app.UseAuthorization();

app.Use(async (ctx, next) =>
{
    // Runs after authentication so that SetFrom can read the validated claims; requests without a
    // workspace id or email pass through unchecked.
    var wc = ctx.RequestServices.GetRequiredService<WorkspaceContext>();
    wc.SetFrom(ctx);

    // Validar que o usuário ainda é membro do workspace (só quando já está autenticado)
    if (!string.IsNullOrEmpty(wc.WorkspaceId) && !string.IsNullOrEmpty(wc.UserEmail))
    {
        // Membership is looked up on every authenticated request, so removing a member takes
        // effect at once, even while that user's token is still valid.
        var auth = ctx.RequestServices.GetRequiredService<IWorkspaceAuthRepository>();
        var membership = await auth.GetMembershipAsync(wc.WorkspaceId, wc.UserEmail);
        if (membership.HasValue)
        {
            // The stored role replaces whatever role the token claims, so a role change applies
            // without a new token.
            wc.SetRole(membership.Value.Item2); // role real do membro no workspace
        }
        else
        {
            // Short-circuits the pipeline with a JSON error, so controllers never run for a user
            // who is not a member.
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { error = "You are not a member of this workspace." });
            return;
        }
    }

    await next();
});

// Placed after the membership check, so requests turned away with 403 return before the limiter
// and use up no permits.
app.UseRateLimiter();
app.MapControllers();
// Any path that no controller matches gets index.html, which lets the client app handle its own
// routes.
app.MapFallbackToFile("index.html");

// The port defaults to 8766, and the server listens over plain HTTP on all interfaces.
int port = builder.Configuration.GetValue<int>("Server:Port", 8766);
app.Logger.LogInformation(
    "TalvaTor Backend escutando em http://0.0.0.0:{Port} (banco: {Provider})",
    port,
    DatabaseSettings.GetProviderLabel(builder.Configuration));
app.Run($"http://0.0.0.0:{port}");
