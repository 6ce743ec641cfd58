/*
 * Builds and runs the web server. It registers the robot core, backed by a UR robot API, and the
 * application services as singletons, then sets up Identity over a SQLite database, cookie sign-in
 * and data protection keys. Two authorization policies are defined: the default one requires the
 * AuthorizedUser role, and "WithoutChangedPassword" only requires a signed-in user. After the host
 * is built, the database, the role and the initial users are prepared before the middleware and
 * endpoints are mapped, so they exist before any request is served.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Data;
using NcRoboDirector2.Server.Hubs;
using NcRoboDirector2.Server.Services;

namespace NcRoboDirector2.Launcher
{
    /// <summary>
    /// Starts the server.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The role that the default authorization policy requires; CreateDatabaseAndUsers creates
        /// it when it is missing.
        /// </summary>
        private const string AuthorizedUserRole = "AuthorizedUser";

        /// <summary>
        /// Builds and runs the server.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var authenticationSection = builder.Configuration.GetSection("Authentication");
            // The options are bound here once because the data protection setup below needs them
            // before the container exists; when the section is missing, a default
            // AuthenticationOptions is used. The cookie setup reads them through IOptions instead.
            var authenticationOptions = authenticationSection.Get<AuthenticationOptions>() ?? new AuthenticationOptions();

            #region core and services

            // The core is registered as a ready instance with one robot API, so every service that
            // depends on IRoboDirectorCore shares the same core object.
            builder.Services.AddSingleton<IRoboDirectorCore>(new RoboDirectorCore(new IRobotApi[] { new NcRoboDirector2.URApi.URApi() }));
            builder.Services.AddSingleton<IRobotModelsConversionService, RobotModelsConversionService>();
            builder.Services.AddSingleton<IPositionsService, PositionsService>();
            builder.Services.AddSingleton<IGroupsService, GroupsService>();
            builder.Services.AddSingleton<IRegionsService, RegionsService>();
            builder.Services.AddSingleton<IRouteService, RouteService>();
            builder.Services.AddSingleton<IRobotService, RobotService>();
            builder.Services.AddSingleton<IRobotSettingsService, RobotSettingsService>();
            builder.Services.AddSingleton<IRobotEventsService, RobotEventsService>();
            builder.Services.AddSingleton<IGeneralSettingsService, GeneralSettingsService>();
            builder.Services.AddSingleton<IUserEventsService, UserEventsService>();
            builder.Services.AddSingleton<ILockStateService, LockStateService>();

            #endregion core and services

            #region users and authentication

            // Binds the section for IOptions<AuthenticationOptions>, which the cookie
            // configuration below resolves when the cookie options are first built.
            builder.Services.Configure<AuthenticationOptions>(authenticationSection);
            // The connection string is read when the context is made, so a host that changes the
            // configuration (a test host, for example) gets its own database.
            builder.Services.AddDbContext<ApplicationDbContext>((services, options) =>
                options.UseSqlite(services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection")));
            builder.Services.AddIdentity<User, IdentityRole>()
                .AddEntityFrameworkStores<ApplicationDbContext>()
                .AddDefaultTokenProviders();
            // The same as ConfigureApplicationCookie, but it reads the bound AuthenticationOptions.
            builder.Services.AddOptions<CookieAuthenticationOptions>(IdentityConstants.ApplicationScheme)
                .Configure<IOptions<AuthenticationOptions>>((cookieOptions, options) =>
                {
                    cookieOptions.Cookie.Name = options.Value.CookieName;
                    // LoginExpiration is taken as minutes: a value of 30 gives a 30-minute cookie,
                    // and with sliding expiration the cookie is reissued as requests arrive, so an
                    // active session does not end after those 30 minutes.
                    cookieOptions.ExpireTimeSpan = TimeSpan.FromMinutes(options.Value.LoginExpiration);
                    cookieOptions.SlidingExpiration = true;
                    // A REST client gets the status code instead of a redirect to a login page.
                    cookieOptions.Events.OnRedirectToLogin = context =>
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return Task.CompletedTask;
                    };
                    cookieOptions.Events.OnRedirectToAccessDenied = context =>
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return Task.CompletedTask;
                    };
                });
            // Keys persisted under KeyStorageDirectory with a fixed application name let the
            // server still read the sign-in cookies it issued before a restart.
            builder.Services.AddDataProtection()
                .PersistKeysToFileSystem(new DirectoryInfo(authenticationOptions.KeyStorageDirectory))
                .SetApplicationName(authenticationOptions.ApplicationName);
            builder.Services.AddAuthorization(options =>
            {
                // A user gets the role when the password is set; until then only the
                // "WithoutChangedPassword" endpoints are open to the user.
                options.DefaultPolicy = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .RequireRole(AuthorizedUserRole)
                    .Build();
                // The user events hub uses this policy, so a user whose password is not yet set
                // can still connect to it.
                options.AddPolicy("WithoutChangedPassword", policy => policy.RequireAuthenticatedUser());
            });

            #endregion users and authentication

            builder.Services.AddSignalR();
            builder.Services.AddControllers();

            var app = builder.Build();

            // Runs synchronously before the pipeline is built, so a failure here stops the
            // start-up instead of surfacing on a later request.
            CreateDatabaseAndUsers(app).GetAwaiter().GetResult();

            // Authentication has to run before authorization, otherwise the policies would see an
            // anonymous user on every request.
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            app.MapHub<UserEventsHub>("/hubs/userevents");
            app.Run();
        }

        /// <summary>
        /// Creates the database, the role AuthorizedUser and each missing initial user without a
        /// password; the user gets the role when the password is set.
        /// </summary>
        /// <param name="app">The application.</param>
        private static async Task CreateDatabaseAndUsers(WebApplication app)
        {
            using (var scope = app.Services.CreateScope())
            {
                // EnsureCreated creates the database and schema only when the database does not
                // exist; it leaves an existing database as it is.
                scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();

                var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
                if (!await roleManager.RoleExistsAsync(AuthorizedUserRole))
                {
                    await roleManager.CreateAsync(new IdentityRole(AuthorizedUserRole));
                }

                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
                // A missing InitialUsers section gives an empty array, so no users are created.
                // Existing names are skipped, so with ["admin", "op"] and "admin" already stored,
                // only "op" is created.
                foreach (var userName in app.Configuration.GetSection("InitialUsers").Get<string[]>() ?? new string[0])
                {
                    if (await userManager.FindByNameAsync(userName) == null)
                    {
                        await userManager.CreateAsync(new User { UserName = userName });
                    }
                }
            }
        }
    }
}
