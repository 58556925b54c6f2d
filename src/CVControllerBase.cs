/*
 * Base controller that reads typed values from the query string and request headers, converting
 * each raw string with Convert.ChangeType and returning a default when the value is absent or does
 * not convert.
 */
using Microsoft.AspNetCore.Mvc;

namespace GALLANIX.WebServer.Controllers;

public class CVControllerBase : Controller
{
    public CVControllerBase(IServiceProvider provider)
    {
    }

    protected T GetConvertParameter<T>(string name, T defaultValue, string caller) => ConvertValue(this.Request.Query[name], defaultValue);

    protected T GetConvertHeaderValue<T>(string name, string caller) => ConvertValue<T>(this.Request.Headers[name], default);

    static T ConvertValue<T>(string value, T defaultValue)
    {
        try
        {
            return string.IsNullOrEmpty(value) ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
        }
        catch (SystemException)
        {
            return defaultValue;
        }
    }
}
