// Stand-in for the maker's server behind ObviFen.BeldarioServerCom.UrlBase (the app's backend): an ASP.NET Core host on
// 127.0.0.1 only. GET / answers the redirect check of BeldarioServerCom.GetInstance; every call is a multipart POST to
// /index.php dispatched on its `action` field; a cookie marks the login session.
// Start: dotnet run --project stubs/BeldarioServer [--urls http://127.0.0.1:PORT] [--min-app-version X.Y] [--allow-offline], or
// Server.Start(url) in-process.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BeldarioServer
{
    public class Server : IDisposable
    {
        public const string Controller = "index.php";
        private const string CookieName = "beldario_session";
        // An answer is never there at once, as over a phone's network: the app sends a request, then starts the timer
        // its reply handler checks (MyTimer); an answer faster than that would be dropped.
        private static readonly TimeSpan RoundTrip = TimeSpan.FromMilliseconds(20);

        private readonly WebApplication app;
        private readonly Store store;
        private readonly Actions actions;

        /// <summary>The address it listens on, with the port it was given.</summary>
        public string Url { get; private set; }

        /// <summary>For tests only: the data it keeps (lock it while changing it).</summary>
        internal Store Store => store;

        private Server(WebApplication app, Store store)
        {
            this.app = app;
            this.store = store;
            actions = new Actions(store);
        }

        public static void Main(string[] args)
        {
            int index = Array.IndexOf(args, "--urls");
            Server server = Start(index >= 0 && index + 1 < args.Length ? args[index + 1] : "http://127.0.0.1:5080");
            index = Array.IndexOf(args, "--min-app-version");
            if (index >= 0 && index + 1 < args.Length)
            {
                server.MinAppVersion = args[index + 1];
            }
            if (args.Contains("--allow-offline"))
            {
                // Every device's contract allows the app's stand-alone (offline) mode.
                lock (server.store)
                {
                    server.store.Devices.ForEach(device => device.Contract.AllowOffline = true);
                }
            }
            Console.WriteLine("Beldario server stand-in listening on " + server.Url + " (Ctrl+C stops it)");
            server.app.WaitForShutdown();
        }

        /// <summary>Starts a server seeded afresh from seed.json; port 0 takes a free port (see Url).</summary>
        public static Server Start(string url = "http://127.0.0.1:0")
        {
            if (new Uri(url).Host != "127.0.0.1")
            {
                throw new ArgumentException("The stand-in listens on 127.0.0.1 only: " + url);
            }
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();
            app.Urls.Add(url);
            Server server = new Server(app, Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            app.MapGet("/", () => "Beldario server stand-in");
            app.MapPost("/" + Controller, server.Handle);
            app.StartAsync().GetAwaiter().GetResult();
            server.Url = app.Urls.First();
            return server;
        }

        public void Stop()
        {
            app.StopAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Stop();
            ((IDisposable)app).Dispose();
        }

        /// <summary>For tests only: adds credits to a device, as a purchase would. No HTTP action does this.</summary>
        public void GrantCredits(string macAddress, long credits)
        {
            lock (store)
            {
                store.Devices.Single(device => string.Equals(device.MacAddress, macAddress, StringComparison.OrdinalIgnoreCase)).StayCredits += credits;
            }
        }

        /// <summary>The lowest app version the server serves: AppInstallCheck tells an older app to upgrade.</summary>
        public string MinAppVersion
        {
            get
            {
                lock (store)
                {
                    return store.MinAppVersion;
                }
            }
            set
            {
                lock (store)
                {
                    store.MinAppVersion = value;
                }
            }
        }

        /// <summary>The mails the server has sent (password reset codes, new passwords).</summary>
        public Mail[] Mails()
        {
            lock (store)
            {
                return store.Mails.ToArray();
            }
        }

        private async Task Handle(HttpContext context)
        {
            if (!context.Request.HasFormContentType)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            IFormCollection form = await context.Request.ReadFormAsync();
            await Task.Delay(RoundTrip);
            if (form["_method"] != "POST")
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
            }
            string action = form["action"];
            BuildFile file = null;
            JsonObject reply = null;
            lock (store)
            {
                Session session = SessionOf(context);
                if (action == "BuildFileDownload")
                {
                    file = actions.BuildFileDownload(form, session);
                }
                else
                {
                    reply = actions.Run(action, form, session);
                }
            }
            if (reply != null)
            {
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(reply.ToJsonString(), Encoding.UTF8);
            }
            else if (file != null)
            {
                context.Response.ContentType = file.Mime;
                await context.Response.Body.WriteAsync(file.Bytes);
            }
            else
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }
        }

        private Session SessionOf(HttpContext context)
        {
            if (context.Request.Cookies.TryGetValue(CookieName, out string id) && store.Sessions.TryGetValue(id, out Session session))
            {
                return session;
            }
            id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            session = new Session();
            store.Sessions[id] = session;
            context.Response.Cookies.Append(CookieName, id, new CookieOptions { Path = "/", HttpOnly = true });
            return session;
        }
    }
}
