/*
 * Reads and changes the machine's network setup: it finds the active adapter, reports its
 * addresses and DNS servers, applies or resets DNS and TCP settings through netsh and ipconfig via
 * ProcessRunner, and runs a ping, download and upload speed test. The methods that change settings
 * run their commands inside Task.Run and report success from the exit code of one chosen command
 * only. Each address or DNS read first calls GetActiveInterfaceName, then looks that adapter up
 * again by name. All HTTP requests share one static HttpClient. The speed test picks a download
 * source with PickUrlAsync, then fills a SpeedResult whose Ok flags say which figures were really
 * measured.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using LansaNex.Helpers;
using LansaNex.Models;

namespace LansaNex.Services;

/// <summary>
/// Filled only by SpeedTestAsync; numbers left unset stay 0 and flags stay false, so a caller
/// should check the Ok flags before showing a rate.
/// </summary>
public class SpeedResult
{
    public double DownloadMbps { get; set; }
    public double UploadMbps { get; set; }
    /// <summary>
    /// Both are in milliseconds, rounded to one decimal, and stay 0 when no ping got a reply,
    /// because no separate flag covers them.
    /// </summary>
    public double PingMs { get; set; }
    public double JitterMs { get; set; }
    /// <summary>false si la mesure a échoué (réseau dégradé, VPN, pare-feu) : on n'affiche pas 0.</summary>
    public bool DownloadOk { get; set; }
    public bool UploadOk { get; set; }
    /// <summary>
    /// Set only when no source answers or the download measure fails; an upload failure leaves it
    /// unchanged.
    /// </summary>
    public string? Error { get; set; }
}

public static class NetworkService
{
    // Client partagé (keep-alive) : sinon chaque requête paie un nouveau handshake TLS.
    static readonly HttpClient Http = CreateHttp();

    static HttpClient CreateHttp()
    {
        // The 40 s timeout applies to every request on the shared client; the speed test and
        // public IP lookup cut their own requests sooner with their own tokens.
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) LansaNex/1.0");
        return c;
    }

    // Sources de mesure : on essaie dans l'ordre, la première qui répond est retenue
    static readonly string[] SpeedUrls =
    {
        "https://speed.cloudflare.com/__down?bytes=300000000",
        "https://proof.ovh.net/files/100Mb.dat",
        "https://speed.hetzner.de/100MB.bin"
    };

    /// <summary>
    /// A new list is built on each call, so a caller may change it freely; ApplyDnsAsync passes the
    /// Primary and Secondary strings straight into netsh arguments.
    /// </summary>
    public static List<DnsProvider> GetProviders() => new()
    {
        new() { Name = "Cloudflare",           Primary = "1.1.1.1",        Secondary = "1.0.0.1"        },
        new() { Name = "Google",               Primary = "8.8.8.8",        Secondary = "8.8.4.4"        },
        new() { Name = "Quad9 (sécurisé)",     Primary = "9.9.9.9",        Secondary = "149.112.112.112"  },
        new() { Name = "Quad9 (sans filtre)", Primary = "9.9.9.10",       Secondary = "149.112.112.10"   },
        new() { Name = "OpenDNS",              Primary = "208.67.222.222", Secondary = "208.67.220.220" },
        new() { Name = "Quad101 (TWNIC)",      Primary = "101.101.101.101",Secondary = "101.102.103.104"  },
        new() { Name = "DNS.SB",               Primary = "185.222.222.222",Secondary = "45.11.45.11"    },
        new() { Name = "DNS.Watch (privé)",    Primary = "84.200.69.80",   Secondary = "84.200.70.40"   },
        new() { Name = "dns0.eu (Europe)",     Primary = "193.110.81.0",   Secondary = "185.253.5.0"    },
        new() { Name = "Control D (sans filtre)",Primary = "76.76.2.0",           Secondary = "76.76.10.0"     },
        // DNS filtrant anti-publicité
        new() { Name = "AdGuard (anti-pub)",   Primary = "94.140.14.14",  Secondary = "94.140.15.15"  },
        new() { Name = "AdGuard (sans filtre)",Primary = "94.140.14.140", Secondary = "94.140.14.141" },
        new() { Name = "Control D (anti-pub)", Primary = "76.76.2.2",     Secondary = "76.76.10.2"    },
        // ALTERNATE DNS : bloque les domaines publicitaires connus
        new() { Name = "Alternate DNS (anti-pub)", Primary = "76.76.19.19", Secondary = "76.223.122.150" },
        new() { Name = "Comodo Secure DNS",        Primary = "8.26.56.26",  Secondary = "8.20.247.20"   },
        // --- Sécurité : malware / phishing / C2 ---
        new() { Name = "Control D (anti-malware)",     Primary = "76.76.2.1",     Secondary = "76.76.10.1"   },
        new() { Name = "dns0.eu ZERO (sécurité)",      Primary = "193.110.81.9",  Secondary = "185.253.5.9"  },
        new() { Name = "CleanBrowsing (sécurité)",     Primary = "185.228.168.9", Secondary = "185.228.169.9" },
        new() { Name = "Cloudflare Familles (malware)",Primary = "1.1.1.2",       Secondary = "1.0.0.2"      },
        new() { Name = "Cloudflare Familles+ (adulte)",Primary = "1.1.1.3",       Secondary = "1.0.0.3"      },
        // --- Contrôle parental (filtrage adulte) ---
        new() { Name = "OpenDNS FamilyShield",         Primary = "208.67.222.123",Secondary = "208.67.220.123"},
        new() { Name = "AdGuard Famille",              Primary = "94.140.14.15",  Secondary = "94.140.15.16" },
        new() { Name = "CleanBrowsing (famille)",      Primary = "185.228.168.168",Secondary = "185.228.169.168"},
    };

    // ---------- Mes IP ----------
    /// <summary>Interface active = celle d'un adaptateur disponible disposant d'une passerelle.</summary>
    public static string? GetActiveInterfaceName()
    {
        try
        {
            // A deferred query: the foreach below and the fallback after it each enumerate the
            // system's adapters again.
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
            foreach (var n in candidates)
            {
                var gw = n.GetIPProperties().GatewayAddresses
                    .FirstOrDefault(g => g.Address != null
                                         && g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                         && !g.Address.Equals(System.Net.IPAddress.Any));
                if (gw != null) return n.Name;
            }
            // sinon premier adaptateur disponible
            var first = candidates.FirstOrDefault();
            // Null when no adapter is up; an exception also gives null, and callers treat null or
            // empty as no usable interface.
            return first?.Name;
        }
        catch { return null; }
    }

    /// <summary>
    /// Sends count pings one after another, each with a 1000 ms timeout, and averages only the
    /// replies that succeeded: 20, 30, a timeout, then 40 give a sum of 90 over 3 replies, so 30.
    /// It returns -1 when none succeed, when count is 0 or less, or on any exception.
    /// </summary>
    public static async Task<double> PingAverageAsync(string host, int count = 4)
    {
        try
        {
            using var ping = new Ping();
            long sum = 0; int ok = 0;
            for (int i = 0; i < count; i++)
            {
                var reply = await ping.SendPingAsync(host, 1000);
                if (reply.Status == IPStatus.Success) { sum += reply.RoundtripTime; ok++; }
            }
            return ok > 0 ? (double)sum / ok : -1;
        }
        catch { return -1; }
    }

    // ---------- DNS ----------
    public static Task<bool> ApplyDnsAsync(DnsProvider p)
    {
        // Task.Run moves the blocking ProcessRunner.Run calls off the caller's thread.
        return Task.Run(() =>
        {
            var iface = GetActiveInterfaceName();
            if (string.IsNullOrEmpty(iface)) return false;
            // The set command leaves the primary as the only static server, so it must run before
            // add puts the secondary at index 2. Only this first command's exit code decides the
            // result; a failed add or flush does not change it.
            var r1 = ProcessRunner.Run("netsh", $"interface ipv4 set dnsservers name=\"{iface}\" static {p.Primary} primary validate=no", 20000);
            ProcessRunner.Run("netsh", $"interface ipv4 add dnsservers name=\"{iface}\" {p.Secondary} index=2 validate=no", 20000);
            ProcessRunner.Run("ipconfig", "/flushdns", 20000);
            return r1.ExitCode == 0;
        });
    }

    public static Task<bool> ResetDnsAutoAsync()
    {
        return Task.Run(() =>
        {
            var iface = GetActiveInterfaceName();
            if (string.IsNullOrEmpty(iface)) return false;
            // source=dhcp hands DNS back to the DHCP lease; as in ApplyDnsAsync, the flush result
            // is ignored.
            var r = ProcessRunner.Run("netsh", $"interface ipv4 set dnsservers name=\"{iface}\" source=dhcp", 20000);
            ProcessRunner.Run("ipconfig", "/flushdns", 20000);
            return r.ExitCode == 0;
        });
    }

    public static string GetCurrentDns()
    {
        try
        {
            var iface = GetActiveInterfaceName();
            // When iface is null no adapter matches, nic is null and the method returns "—".
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == iface);
            var v4 = nic?.GetIPProperties().DnsAddresses
                       .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                       .Select(a => a.ToString());
            return (v4 != null && v4.Any()) ? string.Join(" / ", v4) : "—";
        }
        catch { return "—"; }
    }

    // ---------- TCP optim ----------
    /// <summary>
    /// Réglages TCP "Gaming" via netsh.
    ///  - autotuninglevel normal     : meilleur débit pour les téléchargements
    ///  - heuristics disabled        : Windows ne restreint plus la fenêtre de réception
    ///  - ecncapability disabled     : ECN peut dégrader le routage, certains FAI l'altèrent
    ///  - timestamps disabled        : en-têtes TCP plus courts
    ///  - rsc disabled               : Receive Segment Coalescing → +latence sur petits paquets
    ///  - nonsackrttresiliency disabled
    /// </summary>
    public static Task<bool> OptimizeTcpAsync()
    {
        return Task.Run(() =>
        {
            // The six global settings run in order, and only the autotuning command's exit code is
            // returned.
            var r1 = ProcessRunner.Run("netsh", "int tcp set global autotuninglevel=normal", 20000);
            ProcessRunner.Run("netsh", "int tcp set heuristics disabled", 20000);
            ProcessRunner.Run("netsh", "int tcp set global ecncapability=disabled", 20000);
            ProcessRunner.Run("netsh", "int tcp set global timestamps=disabled", 20000);
            ProcessRunner.Run("netsh", "int tcp set global rsc=disabled", 20000);
            ProcessRunner.Run("netsh", "int tcp set global nonsackrttresiliency=disabled", 20000);
            return r1.ExitCode == 0;
        });
    }

    public static Task<bool> ResetTcpAsync()
    {
        return Task.Run(() =>
        {
            // Turns heuristics, ECN and RSC back on; autotuning, timestamps and
            // nonsackrttresiliency get the same values that OptimizeTcpAsync sets.
            var r1 = ProcessRunner.Run("netsh", "int tcp set global autotuninglevel=normal", 20000);
            ProcessRunner.Run("netsh", "int tcp set heuristics enabled", 20000);
            ProcessRunner.Run("netsh", "int tcp set global ecncapability=enabled", 20000);
            ProcessRunner.Run("netsh", "int tcp set global timestamps=disabled", 20000);
            ProcessRunner.Run("netsh", "int tcp set global rsc=enabled", 20000);
            ProcessRunner.Run("netsh", "int tcp set global nonsackrttresiliency=disabled", 20000);
            return r1.ExitCode == 0;
        });
    }

    // ---------- Network Booster ----------
    public static Task FlushDnsAsync()
    {
        // The exit code is discarded, so the task completes the same way whether or not the flush
        // worked.
        return Task.Run(() => ProcessRunner.Run("ipconfig", "/flushdns", 20000));
    }

    public static string GetLocalIp()
    {
        try
        {
            var iface = GetActiveInterfaceName();
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == iface);
            // Returns the adapter's first IPv4 unicast address, or "—" when there is no adapter or
            // no such address.
            return nic?.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?.Address.ToString() ?? "—";
        }
        catch { return "—"; }
    }

    public static string GetGateway()
    {
        try
        {
            var iface = GetActiveInterfaceName();
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == iface);
            return nic?.GetIPProperties().GatewayAddresses
                .FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?.Address.ToString() ?? "—";
        }
        catch { return "—"; }
    }

    public static async Task<string> GetPublicIpAsync()
    {
        try
        {
            // The 6 s limit is shorter than the client's 40 s; a timeout, an HTTP error or a blank
            // body all give "indisponible".
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
            var ip = await Http.GetStringAsync("https://api.ipify.org", cts.Token);
            return string.IsNullOrWhiteSpace(ip) ? "indisponible" : ip.Trim();
        }
        catch { return "indisponible"; }
    }

    /// <summary>Libère puis renouvelle le bail DHCP (nouvelle IP), puis vide le cache DNS.</summary>
    public static Task<bool> RenewIpAsync()
    {
        return Task.Run(() =>
        {
            // The release must come before the renew; only the renew's exit code is returned.
            ProcessRunner.Run("ipconfig", "/release", 20000);
            var r = ProcessRunner.Run("ipconfig", "/renew", 20000);
            ProcessRunner.Run("ipconfig", "/flushdns", 20000);
            return r.ExitCode == 0;
        });
    }

    // ---------- Speedtest ----------
    public static async Task<SpeedResult> SpeedTestAsync(IProgress<double>? progress, CancellationToken token)
    {
        // Three phases run in order: ping and jitter, then download, then upload, each filling
        // part of one result.
        var result = new SpeedResult();

        // 1) Ping + jitter vers un serveur de référence (1.1.1.1)
        var rtts = new List<long>();
        try
        {
            using var ping = new Ping();
            // Ten pings with a 1000 ms timeout each; the token is not checked here, and an
            // exception stops the loop but keeps the replies gathered so far.
            for (int i = 0; i < 10; i++)
            {
                var reply = await ping.SendPingAsync("1.1.1.1", 1000);
                if (reply.Status == IPStatus.Success) rtts.Add(reply.RoundtripTime);
            }
        }
        catch { }
        if (rtts.Count > 0)
        {
            double avg = rtts.Average();
            result.PingMs = Math.Round(avg, 1);
            // Jitter is the mean distance from the average: 10, 20 and 30 ms give an average of
            // 20, distances 10, 0 and 10, so 6.7.
            result.JitterMs = Math.Round(rtts.Select(r => Math.Abs(r - avg)).Average(), 1);
        }

        // 2) Téléchargement : plusieurs flux parallèles pendant 10 s au plus.
        //    Source choisie automatiquement parmi celles qui répondent.
        string? url = await PickUrlAsync(token);
        // With no source the method returns at once: the upload phase never runs and UploadOk
        // stays false.
        if (url == null)
        {
            result.DownloadOk = false;
            result.Error = "aucun serveur de mesure joignable (VPN ou pare-feu ?)";
            return result;
        }

        long totalBytes = 0;
        string? lastError = null;
        // Linked to the caller's token, so either caller cancellation or the 10 s limit stops the
        // four workers and the reporter together.
        var measure = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            measure.CancelAfter(TimeSpan.FromSeconds(10));
            var sw = Stopwatch.StartNew();

            // Rapporte le débit instantané périodiquement
            var reporter = Task.Run(async () =>
            {
                try
                {
                    // Every 250 ms it reports the mean rate since the start, skipping the first
                    // quarter second: 25,000,000 bytes after 2 s give 25,000,000 × 8 / 2 /
                    // 1,000,000 = 100 Mbps. Cancellation ends the loop through Task.Delay
                    // throwing, which is caught.
                    while (!measure.IsCancellationRequested)
                    {
                        await Task.Delay(250, measure.Token);
                        double sec = sw.Elapsed.TotalSeconds;
                        if (sec > 0.25)
                            progress?.Report(Volatile.Read(ref totalBytes) * 8.0 / sec / 1_000_000);
                    }
                }
                catch { }
            });

            // Four workers stream the same URL at once and add each read to the shared counter
            // with Interlocked.Add; a non-cancel exception stores its message in lastError, so the
            // last failing worker's message is kept.
            var workers = new Task[4];
            for (int w = 0; w < 4; w++)
            {
                workers[w] = Task.Run(async () =>
                {
                    try
                    {
                        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, measure.Token);
                        resp.EnsureSuccessStatusCode();
                        using var stream = await resp.Content.ReadAsStreamAsync(measure.Token);
                        var buf = new byte[81920];
                        int n;
                        while ((n = await stream.ReadAsync(buf, 0, buf.Length, measure.Token)) > 0)
                            Interlocked.Add(ref totalBytes, n);
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { lastError = ex.Message; }
                });
            }
            // The stopwatch stops only after all workers end, so the time covers the whole
            // transfer. The reporter loops until measure is cancelled, so awaiting it waits for
            // the 10 s limit even when every stream ended earlier.
            try { await Task.WhenAll(workers); } catch { }
            sw.Stop();
            try { await reporter; } catch { }

            double elapsed = sw.Elapsed.TotalSeconds;
            long bytes = Volatile.Read(ref totalBytes);
            // Needs more than 100,000 bytes: 125,000,000 bytes in 10 s give 125,000,000 × 8 / 10 /
            // 1,000,000 = 100 Mbps.
            if (bytes > 100_000 && elapsed > 0)
            {
                result.DownloadMbps = Math.Round(bytes * 8.0 / elapsed / 1_000_000, 1);
                result.DownloadOk = true;
            }
            else
            {
                result.DownloadOk = false;
                result.Error = lastError ?? "débit non mesurable";
            }

            // 3) Upload : 4 flux POST en parallèle vers Cloudflare, 8 s au plus.
            try
            {
                // Upload runs even when the download failed, under its own 8 s limit, which is
                // also linked to the caller's token.
                using var upMeasure = CancellationTokenSource.CreateLinkedTokenSource(token);
                upMeasure.CancelAfter(TimeSpan.FromSeconds(8));
                var upSw = Stopwatch.StartNew();
                long upBytes = 0;
                // All four uploaders send the same 2,000,000-byte buffer, so each counted request
                // adds exactly that many bytes.
                var chunk = new byte[2_000_000];
                var uploaders = new Task[4];
                for (int w = 0; w < 4; w++)
                {
                    uploaders[w] = Task.Run(async () =>
                    {
                        try
                        {
                            while (!upMeasure.IsCancellationRequested)
                            {
                                using var content = new ByteArrayContent(chunk);
                                using var resp = await Http.PostAsync("https://speed.cloudflare.com/__up", content, upMeasure.Token);
                                // A chunk is counted only after its POST completes and is accepted;
                                // a refused one ends this uploader. A request cut off at the 8 s
                                // limit adds nothing, so with slow links the result rounds down by
                                // whole chunks.
                                resp.EnsureSuccessStatusCode();
                                Interlocked.Add(ref upBytes, chunk.Length);
                            }
                        }
                        catch (OperationCanceledException) { }
                        catch { }
                    });
                }
                try { await Task.WhenAll(uploaders); } catch { }
                upSw.Stop();
                double upElapsed = upSw.Elapsed.TotalSeconds;
                long ub = Volatile.Read(ref upBytes);
                // Above 100,000 bytes means at least one accepted chunk: 10 chunks (20,000,000
                // bytes) in 8 s give 20 Mbps. Otherwise UploadOk stays false and Error is not set.
                if (ub > 100_000 && upElapsed > 0)
                {
                    result.UploadMbps = Math.Round(ub * 8.0 / upElapsed / 1_000_000, 1);
                    result.UploadOk = true;
                }
            }
            catch { result.UploadOk = false; }

            return result;
        }
        finally
        {
            // Disposed only after the workers and the reporter have been awaited, so none of them
            // still uses its token.
            measure.Dispose();
        }
    }

    /// <summary>Première source de mesure qui répond ; null si aucune n'est joignable.</summary>
    private static async Task<string?> PickUrlAsync(CancellationToken token)
    {
        // Tries the sources in order, each with a 5 s limit linked to the caller's token.
        // ResponseHeadersRead means only the headers are awaited, and disposing the response drops
        // the body unread. A failed status or any exception moves to the next source, so caller
        // cancellation ends the loop with null.
        foreach (var u in SpeedUrls)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                using var head = await Http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                if (head.IsSuccessStatusCode) return u;
            }
            catch { }
        }
        return null;
    }
}
