using System;
using VMWareClient;
using Xunit;

namespace Tests
{
    public class VMWareHostTests : IDisposable
    {
        private readonly int m_port = Paths.FreePort();
        private RunningProcess m_esx;

        public VMWareHostTests()
        {
            m_esx = Paths.StartEsxHost(m_port);
        }

        public void Dispose()
        {
            m_esx.Dispose();
        }

        private VMWareHost Host(bool bLogin)
        {
            VMWareHost host = new VMWareHost("127.0.0.1:" + m_port) { IgnoreCertificateErrors = true, AutomaticallyRefreshStaleConnection = true };
            host.Connect();
            if (bLogin)
                host.Login("root", "secret");
            return host;
        }

        [Fact]
        public void Static_GivesTheHostsValues()
        {
            VMWareHost host = Host(true);
            Assert.Equal(ConnectionState.Authenticated, host.ConnectionState);
            host.QueryStaticHostInformation();

            // The expected 262144 MB is 274877906944 bytes divided by 1048576, and the boot time
            // is expected with UTC kind.
            Assert.Equal(new object[] { "VMware ESXi", "7.0.3", new DateTime(2026, 12, 1, 6, 0, 0, DateTimeKind.Utc), "Xeon Gold", 2, 2100, 262144L, "Dell Inc.", "R740" },
                new object[] { host.VMWareProductName, host.VMWareVersion, host.BootTimeUTC.Value, host.CpuModel, host.NumberOfCpuPackages.Value, host.CpuMhz.Value,
                    host.MemoryInstalledMB.Value, host.SystemVendor, host.SystemModel });
        }

        [Fact]
        public void Dynamic_GivesUsePercentagesAndVirtualMachineCounts()
        {
            VMWareHost host = Host(true);
            host.QueryVariableHostInformation();
            host.QueryVirtualMachineInformation();

            // The two 25s match 21000 MHz used of 40 cores × 2100 MHz = 84000, and 65536 MB used
            // of 262144 MB; two of the three VMs are powered on.
            Assert.Equal(new[] { 25, 25, 2, 3 }, new[] { host.CpuUsagePercentage.Value, host.MemoryUsagePercentage.Value,
                host.RunningVirtualMachineCount.Value, host.VirtualMachineCount.Value });
        }

        [Fact]
        public void AWrongPasswordOrAQueryWithoutLoginThrows()
        {
            VMWareHost host = Host(false);
            // Assert.Throws needs exactly Exception, not a subclass, and the message text is
            // checked too.
            Assert.Contains("incorrect user name or password", Assert.Throws<Exception>(() => host.Login("root", "wrong")).Message);
            Assert.Contains("not authenticated", Assert.Throws<Exception>(() => host.QueryStaticHostInformation()).Message);
            // The failed login leaves the host at Connected rather than dropping the connection.
            Assert.Equal(ConnectionState.Connected, host.ConnectionState);
        }

        [Fact]
        public void AStaleSessionIsRefreshed()
        {
            VMWareHost host = Host(true);
            m_esx.Dispose();
            m_esx = Paths.StartEsxHost(m_port);

            // With refresh on, the query reconnects and logs in again, ending Authenticated.
            host.QueryVirtualMachineInformation();
            Assert.Equal(3, host.VirtualMachineCount.Value);
            Assert.Equal(ConnectionState.Authenticated, host.ConnectionState);

            host.AutomaticallyRefreshStaleConnection = false;
            m_esx.Dispose();
            m_esx = Paths.StartEsxHost(m_port);
            // With refresh off, the same stale session makes the query throw.
            Assert.Throws<Exception>(() => host.QueryVirtualMachineInformation());
        }
    }
}
