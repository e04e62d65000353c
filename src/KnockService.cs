/*
 * Sends a knock sequence and then opens a resource. ExecuteAsync works on a thread-pool thread: it
 * sends each profile step to the host with StepDelayMs between steps, then either prepares SMB
 * access and opens the share in Explorer or starts the Remote Desktop client for host and port.
 * Progress text is reported through the callback on that worker thread, not the UI thread.
 * ReconnectSmbAsync skips the knock and replaces the SMB session before reopening the share.
 * Failures surface as exceptions on the returned task.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaRex
{
    public static class KnockService
    {
        public static Task ExecuteAsync(ConnectionProfile profile, string resourceType, Action<string> progress)
        {
            return Task.Run(() =>
            {
                // Thrown inside the task, so the caller sees it when awaiting rather than at the
                // call.
                if (profile == null) throw new ArgumentNullException("profile");
                progress("Подготовка подключения...");
                progress("Выполняется защитная knock-последовательность...");
                for (int i = 0; i < profile.Steps.Count; i++)
                {
                    KnockStep step = profile.Steps[i];
                    SendStep(profile.Host, step, profile.PacketTimeoutMs);
                    // There is no pause after the last step. Three steps with a 1000 ms delay wait
                    // twice, about two seconds plus send times.
                    if (i < profile.Steps.Count - 1 && profile.StepDelayMs > 0)
                        Thread.Sleep(profile.StepDelayMs);
                }

                // Matches the resource type in any letter case. A null type becomes an empty
                // string and reaches the unknown-type exception.
                string type = (resourceType ?? "").ToUpperInvariant();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                string temporaryPasswordFile = null;
                if (type == "SMB")
                {
                    progress("Проверка доступности общей папки...");
                    // The reachability check waits at least 3000 ms even when the packet timeout
                    // is shorter.
                    CredentialService.EnsureSmbReachable(profile.SmbPath, Math.Max(3000, profile.PacketTimeoutMs));
                    if (!string.IsNullOrWhiteSpace(profile.SmbUsername))
                    {
                        progress("Авторизация для общей папки...");
                        CredentialService.ConnectSmb(profile);
                    }
                    progress("Открытие общей папки...");
                    startInfo.FileName = "explorer.exe";
                    startInfo.Arguments = QuoteArgument(profile.SmbPath);
                }
                else if (type == "RDP")
                {
                    if (!string.IsNullOrWhiteSpace(profile.RdpUsername))
                    {
                        progress("Подготовка защищённого входа RDP...");
                        // Returns a file path that must be cleaned up: later when the client
                        // starts, or at once when Process.Start throws, before the exception is
                        // rethrown.
                        temporaryPasswordFile = CredentialService.PrepareRdp(profile);
                    }
                    progress("Запуск терминального сервера...");
                    startInfo.FileName = "mstsc.exe";
                    // For example, host gw and port 3389 give the argument /v:gw:3389.
                    startInfo.Arguments = "/v:" + profile.Host + ":" + profile.RdpPort;
                }
                else
                {
                    throw new InvalidOperationException("Неизвестный тип ресурса: " + resourceType);
                }
                startInfo.UseShellExecute = true;
                try
                {
                    Process.Start(startInfo);
                    if (temporaryPasswordFile != null)
                        CredentialService.CleanupRdpLater(profile, temporaryPasswordFile);
                }
                catch
                {
                    if (temporaryPasswordFile != null)
                        CredentialService.CleanupRdpNow(profile, temporaryPasswordFile);
                    throw;
                }
            });
        }

        public static Task ReconnectSmbAsync(ConnectionProfile profile, Action<string> progress)
        {
            return Task.Run(() =>
            {
                progress("Отключение прежнего SMB-сеанса...");
                // Disconnects before connecting, so the session opened with the earlier
                // credentials is gone before the new ones are used.
                CredentialService.DisconnectSmbServer(profile.SmbPath);
                progress("Авторизация с новыми учётными данными...");
                CredentialService.ConnectSmb(profile);
                progress("Открытие общей папки...");
                Process.Start(new ProcessStartInfo {
                    FileName = "explorer.exe",
                    Arguments = QuoteArgument(profile.SmbPath),
                    UseShellExecute = true
                });
            });
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes after removing any quotes inside it, so a path with
            // spaces stays one argument. Null becomes a quoted empty string.
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }

        /// <summary>
        /// Value is a payload size for ICMP and a port for TCP and UDP. An unknown protocol stops
        /// the whole sequence with an exception.
        /// </summary>
        private static void SendStep(string host, KnockStep step, int timeoutMs)
        {
            string protocol = (step.Protocol ?? "").ToUpperInvariant();
            if (protocol == "ICMP") SendIcmp(host, step.Value, timeoutMs);
            else if (protocol == "TCP") SendTcp(host, step.Value, timeoutMs);
            else if (protocol == "UDP") SendUdp(host, step.Value);
            else throw new InvalidOperationException("Неизвестный протокол: " + step.Protocol);
        }

        private static void SendIcmp(string host, int payloadSize, int timeoutMs)
        {
            // The payload has payloadSize bytes, filled by repeating the ASCII fill text. The ping
            // uses TTL 128 with don't-fragment set, and its reply is not examined.
            byte[] payload = new byte[payloadSize];
            byte[] fill = Encoding.ASCII.GetBytes("GaldaRex");
            for (int i = 0; i < payload.Length; i++) payload[i] = fill[i % fill.Length];
            using (Ping ping = new Ping())
            {
                ping.Send(host, timeoutMs, payload, new PingOptions(128, true));
            }
        }

        private static void SendTcp(string host, int port, int timeoutMs)
        {
            using (TcpClient client = new TcpClient())
            {
                // Starts a connect and waits up to timeoutMs. Whether it connected is not checked,
                // and disposing the client closes the socket.
                var pending = client.BeginConnect(host, port, null, null);
                pending.AsyncWaitHandle.WaitOne(timeoutMs);
            }
        }

        private static void SendUdp(string host, int port)
        {
            using (UdpClient client = new UdpClient())
            {
                client.Connect(host, port);
                // Sends a single zero byte and expects no reply.
                client.Send(new byte[] { 0 }, 1);
            }
        }
    }
}
