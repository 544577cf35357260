/*
 * Registers services and builds the HTTP pipeline: JWT bearer authentication with role policies,
 * open CORS, a MySQL Entity Framework context, SignalR hubs for entry, question and chat, MVC
 * controllers and static files. After that it migrates the database, relabels games left in the
 * Started state, and hands a service provider and game settings to EntrySocketLogics. The token
 * key, issuer and audience come from AuthConfig, the same values HelperMethodService signs with,
 * so the two sides stay in step.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using HollywoodQuizServer.Services;
using HollywoodQuizServer.Sockets;
using HollywoodQuizServer.Sockets.EntrySocket;
using HollywoodQuizServer.Sockets.QuestionSocket.PlayerLogic;
using LightInject;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;
using HollywoodQuizServer.Models;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using HollywoodQuizServer.Libs;

namespace HollywoodQuizServer
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {

            // Binds IOptions<EnvironmentConfig> from the section named exactly EnvironmanetConfig;
            // the Configuration.Get calls below bind from the configuration root instead, so there
            // ConnectionString and GameConfig are read as top-level keys.
            services.Configure<EnvironmentConfig>(Configuration.GetSection("EnvironmanetConfig"));

            services.AddScoped<SeedService>();
            services.AddScoped<EntrySocketLogics>();
            services.AddScoped<VisitorRecordService>();
            services.AddSingleton<DatabaseContextPoolService>();

            var container = new LightInject.ServiceContainer();

            container.Register<IServiceProvider>();

            //AUTHORIZATION PLAYER,ADMIN
            services.AddAuthorization(options => {

                // These role names must equal the role claim values that
                // HelperMethodService.CreateSessionToken writes, or tokens will fail the policy.
                options.AddPolicy("Player", authBuilder => {
                    authBuilder.RequireRole("Player");
                });

                options.AddPolicy("Administrator", authBuilder => {
                    authBuilder.RequireRole("Administrator");
                });

            });

            //HTTPS
            services.AddHttpsRedirection(options =>
            {
                // This is the port that UseHttpsRedirection sends clients to outside development.
                options.HttpsPort = 443;
            });

            //AUTHENTICATION
            services.AddAuthentication(o =>
            {
                o.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                o.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;

            }).AddJwtBearer(x =>
            {
                x.RequireHttpsMetadata = false;
                x.SaveToken = true;
                // Issuer and audience are checked against AuthConfig, and token lifetime is
                // checked by default, so a session token is rejected one day after it is issued.
                x.TokenValidationParameters = new TokenValidationParameters
                {
                    IssuerSigningKey = new SymmetricSecurityKey(AuthConfig.SigningKey),
                    ValidIssuer = AuthConfig.Issuer,
                    ValidAudience = AuthConfig.Audience,
                    ValidateIssuerSigningKey = true,
                    ValidateAudience = true
                    
                };

                x.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        // Browser WebSocket and server-sent-event connections cannot set an
                        // Authorization header, so SignalR clients pass the token in the
                        // access_token query string. It is used only for paths under /hub:
                        // /hub/question?access_token=abc uses abc, while /api/x?access_token=abc
                        // is ignored.
                        var probablyAccessToken = context.Request.Query["access_token"];

                        var path = context.HttpContext.Request.Path;

                        if (!string.IsNullOrEmpty(probablyAccessToken) &&
                          path.StartsWithSegments("/hub"))
                        {
                            context.Token = probablyAccessToken;
                        }
                        return Task.CompletedTask;
                    }
                };

            });



            EnvironmentConfig config = Configuration.Get<EnvironmentConfig>();

            services.AddCors(options => options.AddPolicy("CorsPolicy",
                builder => builder
                .AllowAnyMethod()
                .AllowAnyHeader()
                .SetIsOriginAllowed(_ => true)
                .AllowCredentials()
                ));

            // AutoDetect connects to the server to read its version when the options are built.
            // The context is transient, so each resolution yields a new instance, while the
            // options are a singleton. Each construction also stores those options in the static
            // HollywoodQuizContext.Options that DatabaseContextPoolService uses.
            services.AddDbContext<HollywoodQuizContext>(options => options.UseMySql(config.ConnectionString, ServerVersion.AutoDetect(config.ConnectionString)), ServiceLifetime.Transient, ServiceLifetime.Singleton);

            services.AddSignalR(options =>
            {
                options.EnableDetailedErrors = true;

            });

            // Endpoint routing is turned off so that the older UseMvc call in Configure works
            // alongside UseEndpoints.
            services.AddMvc(options => options.EnableEndpointRouting = false);

        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseHttpsRedirection();
                app.UseHsts();
            }

            // JWT
            app.UseAuthentication();

            //ACTIVATE START-TO-END WEBSITEWIDE APICONFIG.CORSPOLICY
            app.UseCors("CorsPolicy");

            // UseAuthorization must sit between UseRouting and UseEndpoints so that the
            // authorization metadata of each hub endpoint is evaluated.
            app.UseRouting();
            app.UseAuthorization();
            app.UseEndpoints(routes =>
            {
                routes.MapHub<HollywoodQuizServer.Sockets.EntrySocket.EntrySocket>("/hub/entry");
                routes.MapHub<HollywoodQuizServer.Sockets.QuestionSocket.QuestionSocket>("/hub/question");
                routes.MapHub<HollywoodQuizServer.Sockets.ChatSocket.ChatSocket>("/hub/chat");
            });


            // UseDefaultFiles only rewrites a folder request such as / to a default file like
            // index.html, so it must run before UseStaticFiles serves that file.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            app.UseMvc();
            app.UseWhen(context => !context.Request.Path.StartsWithSegments("/api"), appBuilder => appBuilder.UseStaticFiles());

            // GET SERVICE SCOPE
            var serviceScope = app.ApplicationServices.GetService<IServiceScopeFactory>().CreateScope();

            // SEED AND MIGRATE
            SeedService seedService = serviceScope.ServiceProvider.GetRequiredService<SeedService>();
            // Migration runs first so the schema exists before HandleGameCrash queries games.
            // Resolving SeedService also builds a context, which sets the static options before
            // EntrySocketLogics starts. The scope above is not disposed here, so its provider and
            // its scoped services stay available to EntrySocketLogics.
            seedService.Migrate();
            seedService.HandleGameCrash();

            EnvironmentConfig config = Configuration.Get<EnvironmentConfig>();

            // INITIALIZE SOCKETLOGIC
            EntrySocketLogics.Initialize(
                serviceScope.ServiceProvider,
                config.GameConfig);

        }
    }
}
