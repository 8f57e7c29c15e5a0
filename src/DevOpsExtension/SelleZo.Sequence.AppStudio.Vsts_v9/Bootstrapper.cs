/*
 * Builds a generic host, lets a Startup instance configure it, and starts it; later it stops and
 * disposes that host. Start creates the object and starts the host synchronously, so the Shutdown
 * that follows can use the host field it set.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Hosting;
using SelleZo.Sequence.Legacy.Core;
using SelleZo.Sequence.Legacy.Web;

namespace SelleZo.Sequence.AppStudio.Vsts_v9
{
    internal class Bootstrapper
    {
        private IHost host;

        private Bootstrapper()
        {
        }

        private void StartHost()
        {
            HostBuilder hostBuilder = new HostBuilder();

            StartupBase startup = new Startup();
            startup.ConfigureHost(hostBuilder);

            this.host = hostBuilder.Build();
            this.host.Start();
        }

        public static Bootstrapper Start()
        {
            Bootstrapper bootstrapper = new Bootstrapper();
            bootstrapper.StartHost();

            return bootstrapper;
        }

        /// <summary>
        /// Being async void, this returns to its caller at the first await, before stopping has
        /// finished.
        /// </summary>
        public async void Shutdown()
        {
            try
            {
                await this.host.StopAsync(CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Dispose runs whether stopping completed, was cancelled or threw.
                this.host.Dispose();
            }
        }
    }
}
