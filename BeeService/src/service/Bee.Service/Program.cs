using Microsoft.Extensions.Hosting.WindowsServices;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddWindowsService(options => options.ServiceName = "TorrerixBeeLab");
builder.Services.AddHostedService<HeartbeatWorker>();
await builder.Build().RunAsync();
