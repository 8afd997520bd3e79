/*
 * Hosts WindowsBackgroundService as a Windows service, and Run blocks until the host stops.
 */
using App.WindowsService;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "telteriaSVC");
builder.Services.AddHostedService<WindowsBackgroundService>();
builder.Build().Run();
