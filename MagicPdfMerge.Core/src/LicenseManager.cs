using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using MagicPdfMerge.Licensing;
using MagicPdfMerge.Licensing.Api;

namespace MagicPdfMerge.Core;

/// <summary>
/// Drives activation and periodic verification against the licence server.
///
///  • Network calls degrade instead of throwing. A dead network looks exactly like a sleeping
///    server, and a blocked or exception-throwing call would disable the app out of the box.
///  • No verified certificate means <see cref="LicenseState.Demo"/>.
/// </summary>
public sealed class LicenseManager
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly TimeSpan RegisterTimeout = TimeSpan.FromSeconds(60);

    private readonly LicenseConfig _config;
    private readonly IMachineInfo _machine;
    private readonly HttpClient _http;
    private readonly string _licensePath;
    private readonly string _appVersion;

    private LicenseFile _file = new();
    private string? _fingerprint;

    public LicenseManager(LicenseConfig config, IMachineInfo machine, HttpClient http, string dataFolder, string appVersion)
    {
        _config = config;
        _machine = machine;
        _http = http;
        _appVersion = appVersion;
        Directory.CreateDirectory(dataFolder);
        _licensePath = Path.Combine(dataFolder, a.z.켊());

        // Load must run before Refresh so State reflects the stored certificate. The constructor
        // makes no network calls.
        Load();
        Refresh();
    }

    /// <summary>State changed (e.g. the background check refreshed the end date). The UI refreshes its display.</summary>
    public event Action? Changed;

    // ---- state the UI reads ----

    public LicenseState State { get; private set; } = LicenseState.Demo;

    /// <summary>The verified certificate while one verifies, otherwise null.</summary>
    public CertificateData? Details { get; private set; }

    public bool IsActivated => State == LicenseState.Activated;

    /// <summary>
    /// The stored key, when longer than five characters, takes precedence over the certificate's
    /// own hint.
    /// </summary>
    public string? KeyHint =>
        _file.Key is { Length: > 5 } k ? a.z.캿() + MagicPdfMerge.Licensing.LicenceKey.Hint(k) :
        Details?.KeyHint is { Length: > 0 } h ? a.z.캿() + h :
        null;

    /// <summary>
    /// Whether any signing keys are configured.
    /// </summary>
    public bool ServerReady => _config.PublicKeys.Count > 0;

    /// <summary>Computed once from the machine's hardware values.</summary>
    public string Fingerprint
    {
        get
        {
            // Computed on first use and cached. If the hardware read fails, the fingerprint built
            // from null values is kept for this instance's lifetime.
            if (_fingerprint is null)
            {
                var (machineGuid, cpuId, baseBoardSerial) = ReadMachineValues();
                _fingerprint = MachineFingerprint.FromRawValues(machineGuid, cpuId, baseBoardSerial);
            }
            return _fingerprint;
        }
    }

    // ---- state transitions ----

    /// <summary>
    /// Register this installation. Best-effort: a failed call changes nothing.
    /// </summary>
    public async Task RegisterIfNeededAsync(CancellationToken ct = default)
    {
        if (!MachineFingerprint.IsWellFormed(Fingerprint)) return;

        // Registration proves nothing about payment, so it never changes the licence state.
        var request = new RegisterRequest(Fingerprint, _appVersion, a.z.켇(), _machine.ComputerName, Environment.OSVersion.VersionString, CultureInfo.CurrentUICulture.Name);

        var response = await PostAsync(a.z.켅캚(), request, LicensingJsonContext.Default.RegisterRequest, ct, RegisterTimeout);

        // Only a success status stamps RegisteredVersion. Any other outcome writes nothing.
        if (response?.Status == a.z.켅컯())
        {
            _file.RegisteredVersion = _appVersion;
            Save();
        }
    }

    public async Task<LicenseResult> ActivateAsync(string typedKey, CancellationToken ct = default)
    {
        var key = MagicPdfMerge.Licensing.LicenceKey.Normalize(typedKey);
        // An unusable key is rejected locally, without a request.
        if (key is null) return new(false, Text.T(a.z.켅컺(), a.z.켅컣()));

        var request = new ActivateRequest(key, Fingerprint, _appVersion, _machine.ComputerName, a.z.켇());
        var response = await PostAsync(a.z.켅컇(), request, LicensingJsonContext.Default.ActivateRequest, ct);

        // Null covers every no-answer case: network failure, timeout, a non-429 error status, or
        // an empty status.
        if (response is null)
            return new(false, Text.T(a.z.켅컲(), a.z.켅캟()));

        return response.Status != a.z.켅컯()
            ? new(false, DescribeFailure(response))
            : StoreCertificate(key, response.Certificate);
    }

    /// <summary>
    /// Periodic check. Runs on app start and in the background, throttled by
    /// <see cref="LicenseConfig.CheckEvery"/>. Any failure simply leaves the last verified state
    /// untouched.
    /// </summary>
    public async Task CheckIfDueAsync(CancellationToken ct = default)
    {
        if (_file.Key is null || _file.Certificate is null || !ServerReady) return;
        // A missing LastCheck means check now. With CheckEvery at 7 days and the last check 3 days
        // ago, this returns without contacting the server.
        if (_file.LastCheck is { } last && DateTimeOffset.UtcNow - last < _config.CheckEvery) return;

        var request = new CheckRequest(_file.Key, Fingerprint, _appVersion, a.z.켇());
        var response = await PostAsync(a.z.켅캭(), request, LicensingJsonContext.Default.CheckRequest, ct);
        if (response is null) return;

        var status = response.Status;
        // These two statuses drop the certificate so Refresh falls back to Trial. The key stays,
        // but with no certificate, later periodic checks stop at the first guard.
        if (status == a.z.캔() || status == a.z.켅캎())
        {
            _file.Certificate = null;
            _file.LastCheck = null;
        }
        else if (status == a.z.켅컯() && VerifyCertificate(response.Certificate, out _) == CertificateCheck.Valid)
        {
            _file.Certificate = response.Certificate;
            _file.LastCheck = DateTimeOffset.UtcNow;
        }
        else
        {
            // Any other status, or a certificate that fails verification, leaves the file and
            // LastCheck untouched. The next call therefore retries instead of waiting a full
            // interval.
            return;
        }

        Save();
        Refresh();
    }

    public async Task<LicenseResult> DeactivateAsync(CancellationToken ct = default)
    {
        // Nothing to release, so this reports success without contacting the server.
        if (_file.Certificate is null) return new(true, a.z.캵());

        // A certificate stored without its key (after a hint mismatch) cannot be released online.
        if (_file.Key is null) return new(false, Text.T(a.z.켅캽(), a.z.켅컋()));

        var request = new DeactivateRequest(_file.Key, Fingerprint, a.z.켇());
        var response = await PostAsync(a.z.켅컢(), request, LicensingJsonContext.Default.DeactivateRequest, ct);

        if (response is null)
            return new(false, Text.T(a.z.켅컦(), a.z.켅컀()));
        if (response.Status != a.z.켅컯()) return new(false, DescribeFailure(response));

        // Forget the licensee but keep the registration stamp.
        _file = new LicenseFile { RegisteredVersion = _file.RegisteredVersion };
        Save();
        Refresh();
        return new(true, Text.T(a.z.켅컔(), a.z.켅컕()));
    }

    // ---- offline ----

    public string? CreateOfflineRequest(string typedKey)
    {
        var key = MagicPdfMerge.Licensing.LicenceKey.Normalize(typedKey);
        if (key is null) return null;

        // Only produces the request text. No state changes and nothing is saved.
        return OfflineFiles.Write(new OfflineActivationRequest
        {
            Product = a.z.켇(),
            Key = key,
            MachineFingerprint = Fingerprint,
            AppVersion = _appVersion,
            ComputerName = _machine.ComputerName,
            CreatedAt = DateTimeOffset.UtcNow,
        });
    }

    public LicenseResult ImportOfflineResponse(string typedKey, string fileText)
    {
        var response = OfflineFiles.ReadResponse(fileText);
        if (response is null) return new(false, Text.T(a.z.케(), a.z.컎()));

        // A key that fails to normalise arrives as null, and the certificate is then stored
        // without a key.
        return StoreCertificate(MagicPdfMerge.Licensing.LicenceKey.Normalize(typedKey), response.Certificate);
    }

    /// <summary>
    /// Store a candidate certificate, but only if it verifies. Nothing that fails the check is ever
    /// persisted. The key is stored only when the certificate's own KeyHint names it; on a mismatch
    /// the certificate is stored without a key.
    /// </summary>
    private LicenseResult StoreCertificate(string? key, string certificate)
    {
        var check = VerifyCertificate(certificate, out var data);
        if (check != CertificateCheck.Valid || data is null)
        {
            return new(false, check == CertificateCheck.WrongMachine ? Text.T(a.z.컑(), a.z.켃()) :
                check == CertificateCheck.Expired ? Text.T(a.z.캶(), a.z.컷()) :
                Text.T(a.z.컰(), a.z.컄()));
        }

        // The key is dropped only when both sides carry a hint and they differ. A certificate with
        // an empty KeyHint keeps whatever key was typed.
        if (key is not null && data.KeyHint.Length > 0 &&
            !string.Equals(MagicPdfMerge.Licensing.LicenceKey.Hint(key), data.KeyHint, StringComparison.OrdinalIgnoreCase))
            key = null;

        // The whole file is replaced. LastCheck is set to now, so the next periodic check waits a
        // full CheckEvery.
        _file = new LicenseFile
        {
            Key = key,
            Certificate = certificate,
            LastCheck = DateTimeOffset.UtcNow,
            RegisteredVersion = _file.RegisteredVersion,
        };
        Save();
        Refresh();

        // An UpdatesExpired certificate is still stored, but the caller is told the activation did
        // not succeed.
        return State == LicenseState.UpdatesExpired
            ? new(false, Text.F(a.z.캡(), a.z.캮(), data.UpdatesUntil.ToDateTime(TimeOnly.MinValue)))
            : new LicenseResult(true, Text.F(a.z.컃(), a.z.캗(), data.LicensedTo));
    }

    /// <summary>
    /// Verify against every accepted signing key. Returns the structured reason so a real failure
    /// (forged, expired, wrong machine) can be told apart from the server simply not having keys yet.
    /// </summary>
    private CertificateCheck VerifyCertificate(string? certificate, out CertificateData? data)
    {
        data = null;
        // With no signing keys configured, nothing can verify, so every stored certificate reads
        // as Trial until keys are present.
        if (!ServerReady) return CertificateCheck.UnknownSigningKey;

        // Keys are collected here so the finally block disposes every key imported so far, even
        // when a later import throws.
        var keys = new Dictionary<string, ECDsa>();
        try
        {
            foreach (var (keyId, publicKey) in _config.PublicKeys)
                keys[keyId] = SigningKeys.ImportPublicKeyBase64(publicKey);

            return ActivationCertificate.Verify(certificate, keys, out data, Fingerprint, a.z.켇());
        }
        catch (CryptographicException)
        {
            // A publicKey that is not valid base64 DER is a build error, not a reason to refuse to start.
            return CertificateCheck.BadSignature;
        }
        catch (FormatException)
        {
            return CertificateCheck.BadSignature;
        }
        finally
        {
            foreach (var key in keys.Values) key.Dispose();
        }
    }

    private void Refresh()
    {
        var check = VerifyCertificate(_file.Certificate, out var data);
        Details = check == CertificateCheck.Valid ? data : null;
        // A certificate that verifies but whose coverage ends before this build's ReleaseDate
        // gives UpdatesExpired rather than Trial. Only a missing or failing certificate means
        // Trial.
        State = Details is null ? LicenseState.Demo : ActivationCertificate.CoversRelease(Details, LicenseConfig.ReleaseDate) ? LicenseState.Activated : LicenseState.UpdatesExpired;
        Changed?.Invoke();
    }

    // ---- helpers ----

    private async Task<LicenceResponse?> PostAsync<T>(string path, T payload, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken ct, TimeSpan? timeout = null)
    {
        // Caller cancellation and the timeout both surface as OperationCanceledException and end
        // as null, so callers cannot tell them apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(60));

        try
        {
            var url = new Uri(_config.ServerUrl, path);
            var body = JsonSerializer.Serialize(payload, typeInfo);
            using var content = new StringContent(body, System.Text.Encoding.UTF8, a.z.켅캓());
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            request.Headers.Accept.Add(new(a.z.켅캓()));

            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);

            // Failed statuses other than 429 carry no usable answer: drain the body and give up.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.TooManyRequests)
            {
                await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                return default;
            }

            var parsed = await response.Content.ReadFromJsonAsync(LicensingJsonContext.Default.LicenceResponse, cts.Token).ConfigureAwait(false);
            // An answer with an empty Status counts as no answer, so callers only ever see
            // responses that carry a status.
            return string.IsNullOrEmpty(parsed?.Status) ? default : parsed;
        }

        // Every failure mode of "the server is not there" ends in null rather than an exception.
        catch (Exception ex) when (
            ex is HttpRequestException or OperationCanceledException or JsonException or NotSupportedException or IOException)
        {
            return default;
        }
    }

    /// <summary>
    /// Unrecognised statuses show the server's message, or a generic text when it is blank.
    /// </summary>
    private static string DescribeFailure(LicenceResponse response) => response.Status switch
    {
        var s when s == a.z.캰() => Text.T(a.z.캸(), a.z.캹()),
        var s when s == a.z.캕() => Text.T(a.z.컫(), a.z.컱()),
        var s when s == a.z.컬() => Text.T(a.z.캶(), a.z.컷()),
        var s when s == a.z.캔() => Text.T(a.z.켂(), a.z.컶()),
        var s when s == a.z.컿() => Text.T(a.z.컖(), a.z.캤()),
        var s when s == a.z.캧() => Text.T(a.z.컆(), a.z.캏()),

        _ => string.IsNullOrWhiteSpace(response.Message) ? Text.T(a.z.컟(), a.z.캒()) : response.Message,
    };

    private (string? MachineGuid, string? CpuId, string? BaseBoardSerial) ReadMachineValues()
    {
        try
        {
            return _machine.ReadRaw();
        }
        catch (Exception)
        {
            // Hardware queries are OS-dependent; fall back to no values.
            return (null, null, null);
        }
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_licensePath))
                _file = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(_licensePath), JsonOptions) ?? new();
        }
        catch (JsonException)
        {
            _file = new();
        }
        catch (IOException)
        {
            _file = new();
        }
    }

    private void Save()
    {
        // Write to a temp file and swap it in, so a crash mid-write doesn't leave half a licence file behind.
        try
        {
            var tmp = _licensePath + a.z.캍();
            File.WriteAllText(tmp, JsonSerializer.Serialize(_file, JsonOptions));
            File.Move(tmp, _licensePath, overwrite: true);
        }
        catch (IOException)
        {
            // Persisting is an optimisation — losing it costs a re-activation, not data.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
