// Stand-in for the maker's licence server, which can't be had here: a small HTTP server that refuses
// every licence check (no serial number: Unregistered; any serial number: BadSerialNumber) and every trial extension.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace LicenceServer
{
    public static class LicenceServerStandIn
    {
        public record LicenceRequest(string SerialNumber, string StoreUrl);

        public static async Task<WebApplication> StartAsync(string url)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();

            app.MapPost("/licence/check", (LicenceRequest request) =>
                Results.Json(new { status = string.IsNullOrWhiteSpace(request.SerialNumber) ? "Unregistered" : "BadSerialNumber" }));

            app.MapPost("/licence/trial", (LicenceRequest request) => Results.Json(new
            {
                extended = false,
                errors = new[]
                {
                    string.IsNullOrWhiteSpace(request.SerialNumber)
                        ? $"No trial can be extended for {request.StoreUrl} without a serial number"
                        : $"The serial number {request.SerialNumber} is not valid for {request.StoreUrl}"
                }
            }));

            await app.StartAsync();
            return app;
        }
    }
}
