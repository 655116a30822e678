using IniParser;
using Microsoft.Owin;
using Owin;
using System.Web.Http;
using System.Web.Http.Cors;


namespace PkcsApp
{
    class StartUp
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder appBuilder)
        {
            //Add CORS for the origins listed in config.ini
            var config = new HttpConfiguration();
            // Origins come as the comma-separated value of the Cors section in config.ini, and
            // methods and headers are unrestricted. A missing file throws here at startup.
            var cors = new EnableCorsAttribute(new FileIniDataParser().ReadFile(Config.configFile)["Cors"]["origins"], "*", "*");
            config.EnableCors(cors);

            // The template names no action, so Web API picks Get or Post by the HTTP verb.
            config.Routes.MapHttpRoute(
                                name: "PkcsApi",
                                routeTemplate: "api/{controller}",
                                defaults: new { id = RouteParameter.Optional });

            appBuilder.UseWebApi(config);
        }
    }
}
