using PgBackup.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Windows Service mode: sc.exe create calls exactly this executable path
var builder = Host.CreateApplicationBuilder(args);

// Registers Windows Service lifetime so the host reports start and stop to the service control
// manager.
builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "SolneLorService";
});

// BackupWorker runs for the whole service lifetime.
builder.Services.AddHostedService<BackupWorker>();

builder.Build().Run();
