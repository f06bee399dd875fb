/*
 * Runs the SIP service against a real sipp process, which plays the PBX side of each scenario on
 * the loopback interface. Each test starts sipp first so that its port exists. It then builds the
 * service with a silent audio seam, subscribes to the service's events and initializes it against
 * that port. The PBX outcome is judged by sipp's exit code, and the service's own view by its
 * events and state. Disposal runs in a finally block so that the service's sockets and timers are
 * released even when an assertion fails.
 */
using System.Diagnostics;
using System.Net;
using Alsanex.Costuras;
using Alsanex.Services;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using AlsanexServices.Tests.Orquestacion;

namespace AlsanexServices.Tests.Sip;

/// <summary>The softphone engine through the SIPSorcery replacement, with sipp on 127.0.0.1 as the PBX.</summary>
public class SipServiceTests
{
    [Fact]
    public async Task Registers_with_digest_then_calls_out_answered_and_hung_up()
    {
        using var pbx = Sipp.Start("pbx_outbound_call.xml", calls: 2);
        var sip = new SipService(new AudioSilencioso());
        var states = new List<SipCallState>();
        var codecs = new List<string>();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises the SIP event.
        var registered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler records only changes of state, so a repeated notification is dropped. An
        // empty list's LastOrDefault yields the enum's default value, so the Count check stops a
        // first state that equals that default from being dropped. The lock is there because
        // events may arrive on other threads.
        sip.CallStateChanged += s => { lock (states) if (states.LastOrDefault() != s || states.Count == 0) states.Add(s); };
        // Empty codec strings are skipped, so codecs.Last() is the last codec actually negotiated.
        sip.CodecNegotiated += c => { if (c != "") codecs.Add(c); };
        sip.RegistrationStateChanged += r => { if (r) registered.TrySetResult(); };
        try
        {
            await sip.InitializeAsync(pbx.Server, "1001", "secreto", pbx.Port);
            await registered.Task.WaitAsync(TimeSpan.FromSeconds(5));

            Assert.True(await sip.MakeCallAsync("200"), pbx.Output);
            Assert.Equal(SipCallState.InCall, sip.CurrentState);
            Assert.Equal("PCMA/8000", codecs.Last());
            sip.HangUp();

            // -m 2 makes sipp exit only after two calls, and -timeout_error turns a stall into a
            // non-zero code.
            Assert.True(await pbx.ExitCodeAsync() == 0, pbx.Output); // sipp got the BYE it waits for
            Assert.Equal([SipCallState.Connecting, SipCallState.Ringing, SipCallState.InCall, SipCallState.Idle], states);
        }
        finally { sip.Dispose(); }
    }

    [Fact]
    public async Task Inbound_call_is_accepted_and_ended_by_the_callers_bye()
    {
        // -rtp_echo makes sipp send every RTP packet it receives back to its source, which is what
        // the packet counters checked below rely on.
        using var pbx = Sipp.Start("pbx_inbound_call.xml", calls: 1, "-rtp_echo");
        var sip = new SipService(new AudioSilencioso());
        var accepted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        string? caller = null;
        // The call is accepted from inside the event without awaiting it, and the caller number is
        // kept for the assertion. The accept's boolean result completes the accepted task.
        sip.IncomingCall += n => { caller = n; _ = sip.AcceptCallAsync().ContinueWith(t => accepted.TrySetResult(t.Result)); };
        // An Idle state counts as the end of the call only once the accept has completed.
        sip.CallStateChanged += s => { if (s == SipCallState.Idle && accepted.Task.IsCompleted) ended.TrySetResult(); };
        try
        {
            await sip.InitializeAsync(pbx.Server, "1001", "secreto", pbx.Port);

            Assert.True(await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10)), pbx.Output);
            Assert.Equal("600123123", caller);
            await sip.SendDtmfAsync('5');
            // This leaves time for the echoed packets to come back before the counters are read.
            await Task.Delay(200);
            // sipp echoes our RTP, RFC 4733 events too: the call statistics see it come back, without gaps.
            Assert.True(sip.PacketsTx > 0 && sip.PacketsRx > 0, $"tx={sip.PacketsTx} rx={sip.PacketsRx}");
            Assert.Equal(0, sip.PacketLossPercent);
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(await pbx.ExitCodeAsync() == 0, pbx.Output);
        }
        finally { sip.Dispose(); }
    }

    [Fact]
    public async Task Blind_transfer_is_accepted_then_our_leg_ends_and_the_line_is_free()
    {
        using var pbx = Sipp.Start("pbx_blind_transfer.xml", calls: 3);
        var sip = new SipService(new AudioSilencioso());
        var registered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        sip.RegistrationStateChanged += r => { if (r) registered.TrySetResult(); };
        try
        {
            await sip.InitializeAsync(pbx.Server, "1001", "secreto", pbx.Port);
            await registered.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(await sip.MakeCallAsync("200"), pbx.Output);
            // The handler is attached only after the call is up, so the Idle it waits for is the
            // one caused by the transfer.
            sip.CallStateChanged += s => { if (s == SipCallState.Idle) idle.TrySetResult(); };

            sip.TransferCall("300");

            await idle.Task.WaitAsync(TimeSpan.FromSeconds(5)); // the REFER got its 202
            // A second outbound call succeeding shows the line was released after the transfer.
            Assert.True(await sip.MakeCallAsync("201"), pbx.Output);
            sip.HangUp();
            Assert.True(await pbx.ExitCodeAsync() == 0, pbx.Output); // both calls ended with our BYE
        }
        finally { sip.Dispose(); }
    }

    [Fact]
    public async Task Refused_registration_retries_after_three_seconds()
    {
        using var pbx = Sipp.Start("pbx_register_forbidden.xml", calls: 2);
        var sip = new SipService(new AudioSilencioso());
        // The task holds the first reconnect notification as (attempt, maximum, message).
        var scheduled = new TaskCompletionSource<(int, int, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool? registered = null;
        sip.RegistrationStateChanged += r => registered = r;
        long scheduledAt = 0;
        sip.ReconnectStatusChanged += (a, m, s) =>
        {
            // Only the first notification is kept, so scheduledAt marks when the first retry was
            // scheduled.
            if (scheduled.Task.IsCompleted) return;
            scheduledAt = Stopwatch.GetTimestamp();
            scheduled.TrySetResult((a, m, s));
        };
        try
        {
            await sip.InitializeAsync(pbx.Server, "1001", "secreto", pbx.Port);

            Assert.Equal((1, 10, "Reintento en 3s (1/10)"), await scheduled.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.False(registered);
            Assert.True(await pbx.ExitCodeAsync() == 0, pbx.Output); // the retry REGISTER reached sipp
            // The time runs from scheduling to sipp's exit, which follows the retry REGISTER. The
            // 2.5 to 6 s range brackets the 3 s delay with slack for process timing.
            Assert.InRange(Stopwatch.GetElapsedTime(scheduledAt).TotalSeconds, 2.5, 6);
        }
        finally { sip.Dispose(); }
    }

    /// <summary>sipp as a child process on a free port of 127.0.0.1; killed on dispose.</summary>
    private sealed class Sipp : IDisposable
    {
        private readonly Process _process;
        private readonly System.Text.StringBuilder _output = new();
        public int Port { get; }
        public string Server => "127.0.0.1";
        public string Output { get { lock (_output) return _output.ToString(); } }

        private Sipp(string scenario, int calls, string[] extra)
        {
            // The signalling port is exposed as Port. A second free UDP port is requested below
            // for sipp's media.
            Port = ServidorLocal.PuertoLibre(udp: true);
            var psi = new ProcessStartInfo("sipp") { RedirectStandardOutput = true, RedirectStandardError = true };
            // Each option goes through ArgumentList as its own argument, so no quoting is needed.
            // The scenario file is read from the Sip folder of the test output directory.
            foreach (var a in new[] { "-sf", Path.Combine(AppContext.BaseDirectory, "Sip", scenario), "-i", "127.0.0.1", "-p", $"{Port}",
                         "-mp", $"{ServidorLocal.PuertoLibre(udp: true)}", "-m", $"{calls}", "-nostdin", "-timeout", "30s", "-timeout_error" }.Concat(extra))
                psi.ArgumentList.Add(a);
            _process = Process.Start(psi)!;
            // One builder collects both stdout and stderr. Their callbacks can run on different
            // threads, so appends and Output share the same lock.
            DataReceivedEventHandler collect = (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.OutputDataReceived += collect;
            _process.ErrorDataReceived += collect;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public static Sipp Start(string scenario, int calls, params string[] extra) => new(scenario, calls, extra);

        public async Task<int> ExitCodeAsync()
        {
            // WaitAsync throws after 20 s, so a sipp that never exits fails the test instead of
            // hanging it.
            await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // A sipp still running after a failed test is killed, so it does not outlive the test.
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>Audio seam of the test: a source that sends 20 ms of silence every 20 ms, a sink that drops what it gets.</summary>
    private sealed class AudioSilencioso : IAudioSoftphone
    {
        /// <summary>
        /// A new source or sink is created on each call. The device index and the log callback are
        /// ignored.
        /// </summary>
        public IFuenteAudioSoftphone CrearFuente(AudioEncoder encoder, int dispositivo, Action<string> log) => new Fuente(encoder);
        public ISumideroAudioSoftphone CrearSumidero(AudioEncoder encoder, int dispositivo, Action<string> log) => new Sumidero(encoder);
        public void IniciarRingback(int dispositivoSalida, Action<string> log) { }
        public void PararRingback() { }
    }

    private sealed class Fuente(AudioEncoder encoder) : IFuenteAudioSoftphone
    {
        private Timer? _timer;
        private AudioFormat _format;
        private bool _paused;
        public bool NoiseGateEnabled { get; set; }
        public bool GateOpen { get; set; }
        public int NoiseGateThreshold { get; set; }
        public int NoiseGateHoldMs { get; set; }
        public void ResetGate() { }
        public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
        /// <summary>
        /// Empty accessors discard subscriptions, so the raw, frame and error events are never
        /// raised.
        /// </summary>
        public event RawAudioSampleDelegate? OnAudioSourceRawSample { add { } remove { } }
        public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady { add { } remove { } }
        public event SourceErrorDelegate? OnAudioSourceError { add { } remove { } }
        public Task StartAudio()
        {
            // The timer fires at once and then every 20 ms. Each tick encodes 160 zero samples, 20
            // ms at 8 kHz, in the format last set and reports a duration of 160 RTP units. While
            // paused, ticks send nothing.
            _timer = new Timer(_ => { if (!_paused) OnAudioSourceEncodedSample?.Invoke(160, encoder.EncodeAudio(new short[160], _format)); }, null, 0, 20);
            return Task.CompletedTask;
        }
        public Task PauseAudio() { _paused = true; return Task.CompletedTask; }
        public Task ResumeAudio() { _paused = false; return Task.CompletedTask; }
        public Task CloseAudio() { _timer?.Dispose(); return Task.CompletedTask; }
        public List<AudioFormat> GetAudioSourceFormats() => encoder.SupportedFormats;
        public void SetAudioSourceFormat(AudioFormat audioFormat) => _format = audioFormat;
        public void RestrictFormats(Func<AudioFormat, bool> filter) { }
        /// <summary>
        /// This is true while anything is subscribed to the encoded-sample event.
        /// </summary>
        public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample != null;
        public bool IsAudioSourcePaused() => _paused;
        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) { }
    }

    private sealed class Sumidero(AudioEncoder encoder) : ISumideroAudioSoftphone
    {
        public event SourceErrorDelegate? OnAudioSinkError { add { } remove { } }
        public List<AudioFormat> GetAudioSinkFormats() => encoder.SupportedFormats;
        public void SetAudioSinkFormat(AudioFormat audioFormat) { }
        public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload) { }
        public void GotEncodedMediaFrame(EncodedAudioFrame encodedMediaFrame) { }
        public void RestrictFormats(Func<AudioFormat, bool> filter) { }
        public Task StartAudioSink() => Task.CompletedTask;
        public Task PauseAudioSink() => Task.CompletedTask;
        public Task ResumeAudioSink() => Task.CompletedTask;
        public Task CloseAudioSink() => Task.CompletedTask;
        public bool IsAudioSinkPaused() => false;
    }
}
