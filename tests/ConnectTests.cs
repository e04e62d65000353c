/*
 * Drives KnockService and CredentialService end to end against loopback listeners and a separately
 * started cleanup process. The tests check knock order and spacing, the RDP and SMB launches,
 * credential entries, and the errors for unknown protocols and resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace GaldaRex.Tests
{
    public class ConnectTests
    {
        [Fact]
        public async Task RdpKnocksInOrderHandsCredentialsToWindowsAndStartsMstsc()
        {
            // Port 0 lets the system pick free ports, which are read back below and used as knock
            // ports.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int tcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port, udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            var clock = Stopwatch.StartNew();
            var arrivals = new List<Tuple<string, long>>();
            // Each continuation records the protocol and arrival time under a lock, since
            // continuations may run on different threads.
            Task tcpSeen = tcp.AcceptTcpClientAsync().ContinueWith(t => { lock (arrivals) arrivals.Add(Tuple.Create("TCP", clock.ElapsedMilliseconds)); });
            Task udpSeen = udp.ReceiveAsync().ContinueWith(t => { lock (arrivals) arrivals.Add(Tuple.Create("UDP", clock.ElapsedMilliseconds)); });

            // A 400 ms step delay, against which the gap check below allows 350 ms.
            var profile = new ConnectionProfile { Host = "127.0.0.1", RdpPort = 3390, RdpUsername = "alice", RdpPassword = "rdp-secret", StepDelayMs = 400, PacketTimeoutMs = 500 };
            profile.Steps.Add(new KnockStep { Protocol = "udp", Value = udpPort });
            // "udp" and "TCP" differ in case, so both arriving shows the protocol match ignores
            // case.
            profile.Steps.Add(new KnockStep { Protocol = "TCP", Value = tcpPort });
            var progress = new List<string>();
            int launches = Helpers.StubLines("mstsc.log").Length;
            await KnockService.ExecuteAsync(profile, "RDP", progress.Add);
            await Task.WhenAll(tcpSeen, udpSeen);
            tcp.Stop(); udp.Close();

            Assert.Equal(new[] { "UDP", "TCP" }, arrivals.Select(a => a.Item1));
            Assert.True(arrivals[1].Item2 - arrivals[0].Item2 >= 350);
            Assert.Equal("/v:127.0.0.1:3390", Helpers.LastLaunch("mstsc.log", launches));
            // The credential is expected under both the bare host and host:port targets.
            Assert.Equal("alice", Helpers.Credential("TERMSRV/127.0.0.1")[4]);
            Assert.Equal("alice", Helpers.Credential("TERMSRV/127.0.0.1:3390")[4]);
            Assert.Contains("Запуск терминального сервера...", progress);
        }

        [Fact]
        public async Task UnknownProtocolStopsTheSequenceAndUnknownResourceIsRefused()
        {
            // A zero delay keeps the failing calls quick.
            var profile = new ConnectionProfile { Host = "127.0.0.1", StepDelayMs = 0 };
            profile.Steps.Add(new KnockStep { Protocol = "SCTP", Value = 1 });
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => KnockService.ExecuteAsync(profile, "RDP", s => { }));
            Assert.Equal("Неизвестный протокол: SCTP", error.Message);
            // With the steps cleared, the SCTP step cannot be the cause of the second failure.
            profile.Steps.Clear();
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => KnockService.ExecuteAsync(profile, "FTP", s => { }));
            Assert.Equal("Неизвестный тип ресурса: FTP", error.Message);
        }

        [Fact]
        public void HiddenCleanupCopyRemovesRdpEntriesAndPutsBackEarlierOnes()
        {
            var earlier = new ConnectionProfile { Host = "cleanup.example", RdpPort = 3389, RdpUsername = "earlier", RdpPassword = "old" };
            string first = CredentialService.PrepareRdp(earlier);
            // Deleting the first returned file leaves only the second call's file for the cleanup
            // process.
            File.Delete(first);
            var profile = new ConnectionProfile { Host = "cleanup.example", RdpPort = 3389, RdpUsername = "alice", RdpPassword = "pw" };
            string backup = CredentialService.PrepareRdp(profile);
            Assert.Equal("alice", Helpers.Credential("TERMSRV/cleanup.example")[4]);

            // A relative path from the test output folder to the application's Debug build, which
            // must already exist.
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Debug/net48/GaldaRex");
            // Four arguments in the order Program.Main checks for the hidden cleanup mode.
            var helper = Process.Start(new ProcessStartInfo(launcher, "--cleanup-rdp \"cleanup.example\" 3389 \"" + backup + "\"") { UseShellExecute = false });
            Assert.True(helper.WaitForExit(60000));
            Assert.Equal(0, helper.ExitCode);
            // After cleanup, the earlier user is back under both targets and the backup file is
            // gone.
            Assert.Equal("earlier", Helpers.Credential("TERMSRV/cleanup.example")[4]);
            Assert.Equal("earlier", Helpers.Credential("TERMSRV/cleanup.example:3389")[4]);
            Assert.False(File.Exists(backup));
        }

        [Fact]
        public async Task SharedFolderLogsInOpensExplorerAndSwitchesUserAfterConflict()
        {
            var bob = new ConnectionProfile { Host = "127.0.0.1", SmbPath = @"\\127.0.0.1\share\sub", SmbUsername = "bob", SmbPassword = "pw", StepDelayMs = 0 };
            int launches = Helpers.StubLines("explorer.log").Length;
            await KnockService.ExecuteAsync(bob, "SMB", s => { });
            // The connection is made to the share root, while explorer is launched with the full
            // subfolder path.
            Assert.Equal(@"\\127.0.0.1\share	bob", Helpers.StubLines("connections.txt").Single());
            Assert.Equal(@"\\127.0.0.1\share\sub", Helpers.LastLaunch("explorer.log", launches));

            var carol = bob.Clone();
            carol.SmbUsername = "carol";
            // A second user on the same server raises the conflict. ReconnectSmbAsync then
            // replaces the connection, leaving a single line for carol.
            await Assert.ThrowsAsync<SmbCredentialConflictException>(() => KnockService.ExecuteAsync(carol, "SMB", s => { }));
            await KnockService.ReconnectSmbAsync(carol, s => { });
            Assert.Equal(@"\\127.0.0.1\share	carol", Helpers.StubLines("connections.txt").Single());
            Assert.Equal(@"\\127.0.0.1\share\sub", Helpers.LastLaunch("explorer.log", launches + 1));
        }
    }
}
