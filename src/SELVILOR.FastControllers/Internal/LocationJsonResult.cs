/*
 * Writes a response with a given status code, a Location header and the value serialized as JSON
 * with the supplied options.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Internal;

internal sealed class LocationJsonResult<TValue> : IResult
{
  private readonly string _location;
  private readonly TValue _value;
  private readonly int _statusCode;
  private readonly JsonSerializerOptions _serializerOptions;

  public LocationJsonResult(string location, TValue value, int statusCode, JsonSerializerOptions serializerOptions)
  {
    _location = location;
    _value = value;
    _statusCode = statusCode;
    _serializerOptions = serializerOptions;
  }

  public async Task ExecuteAsync(HttpContext httpContext)
  {
    ArgumentNullException.ThrowIfNull(httpContext);

    // Status and Location are set before the body is written, because headers can no longer change
    // once the body starts.
    httpContext.Response.StatusCode = _statusCode;
    httpContext.Response.Headers.Location = _location;
    await httpContext.Response.WriteAsJsonAsync(_value, _serializerOptions, httpContext.RequestAborted);
  }
}
