/*
 * Registers the store and validator as singletons, so every request shares one list. It sets up
 * JWT bearer auth from the "Jwt" configuration section, with two role policies for DeleteItem, and
 * maps all endpoints under "api" with version 1, giving routes such as /api/v1/items/{id}.
 */
using SELVILOR.FastControllers.Abstractions;
using SELVILOR.FastControllers.Example;
using SELVILOR.FastControllers.Extensions;

var builder = WebApplication.CreateBuilder(args);
var jwt = builder.Configuration.GetSection("Jwt");

builder.Services.AddOpenApi();
builder.Services.AddSingleton<ItemStore>();
builder.Services.AddSingleton<IFastControllersRequestValidator, ItemValidator>();
builder.Services.AddFastControllersWithAuth(
    options => options.SigningKey = jwt["SigningKey"]!,
    bearer =>
    {
        bearer.TokenValidationParameters.ValidIssuer = jwt["Issuer"];
        bearer.TokenValidationParameters.ValidAudience = jwt["Audience"];
    },
    configureAuthorization: options =>
    {
        options.AddPolicy("admins", policy => policy.RequireRole("admin"));
        options.AddPolicy("editors", policy => policy.RequireRole("editor"));
    });

var app = builder.Build();
app.MapOpenApi();
app.MapFastControllers(options =>
{
    options.Endpoints.RoutePrefix = "api";
    options.Endpoints.DefaultVersion = 1;
    // Index 0 tags each endpoint by the first segment of its own route, such as "items".
    options.Endpoints.PathSegmentGrouping = 0;
});
app.Run();
