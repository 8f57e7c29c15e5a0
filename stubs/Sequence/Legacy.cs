// Stand-in for the Sequence platform's start-up (SelleZo.Sequence.Legacy.Core, .Web): not the product, a plain
// stand-in written from the extension's calls. The host's start brings WorkflowRuntime up; its stop takes it down.
namespace SelleZo.Sequence.Legacy.Core
{
    using Microsoft.Extensions.Hosting;

    public abstract class StartupBase
    {
        public abstract void ConfigureHost(IHostBuilder hostBuilder);
    }
}

namespace SelleZo.Sequence.Legacy.Web
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using SelleZo.Sequence.Legacy.Core;
    using SelleZo.Sequence.Runtime;

    public class Startup : StartupBase
    {
        public override void ConfigureHost(IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureServices((context, services) => services.AddHostedService<WorkflowRuntimeService>());
        }

        private class WorkflowRuntimeService : IHostedService
        {
            public Task StartAsync(CancellationToken cancellationToken)
            {
                WorkflowRuntime.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["SequenceDataFile"]));
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                WorkflowRuntime.Stop();
                return Task.CompletedTask;
            }
        }
    }
}
