/*
 * Sets up Web API routing: attribute routes first, then two conventional templates with no
 * defaults.
 */
using System.Web.Http;

namespace EVMETOR
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Routes are tried in the order added, so attribute routes are matched before either
        /// template, and AlbelixApi is matched before FoodApi.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // 特性路由：扫码点餐的 Route("...") 动作
            config.MapHttpAttributeRoutes();

            // ALBELIX：api/{controller}/{action}，POST JSON
            config.Routes.MapHttpRoute(
                name: "AlbelixApi",
                routeTemplate: "api/{controller}/{action}"
            );

            // 扫码点餐服务：{controller}/{action}
            config.Routes.MapHttpRoute(
                name: "FoodApi",
                routeTemplate: "{controller}/{action}"
            );
        }
    }
}
