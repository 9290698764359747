using Newtonsoft.Json;

namespace System.Web.Mvc;

/// <summary>
/// Serializes <see cref="Data"/> with JSON.NET and writes it to the response as
/// <c>application/json</c> (or <see cref="ContentType"/> when set).
/// </summary>
public class JsonResult : ActionResult
{
    public object Data { get; set; }

    public string ContentType { get; set; }

    /// <summary>
    /// Unset, this is <see cref="Mvc.JsonRequestBehavior.AllowGet"/> (the enum's zero value).
    /// </summary>
    public JsonRequestBehavior JsonRequestBehavior { get; set; }

    /// <summary>
    /// Null serializes with JSON.NET's defaults.
    /// </summary>
    public JsonSerializerSettings SerializerSettings { get; set; }

    public override void ExecuteResult(ControllerContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var request = context.HttpContext.Request;
        // As in MVC, a DenyGet result refuses to answer a GET, which would expose the JSON to
        // cross-site script inclusion.
        if (JsonRequestBehavior == JsonRequestBehavior.DenyGet
            && string.Equals(request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "This request has been blocked because sensitive information could be disclosed to third party web sites when this is used in a GET request. To allow GET requests, set JsonRequestBehavior to AllowGet.");
        }

        var response = context.HttpContext.Response;
        response.ContentType = string.IsNullOrEmpty(ContentType) ? "application/json" : ContentType;
        // A null Data writes no body at all, as MVC does, rather than the literal "null".
        if (Data != null)
        {
            response.Write(JsonConvert.SerializeObject(Data, SerializerSettings));
        }
    }
}
