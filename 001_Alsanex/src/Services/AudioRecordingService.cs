using System.IO;
using Alsanex.Costuras;
using Alsanex.Services.Dictado;
using NAudio.Wave;

namespace Alsanex.Services;

/// <summary>
/// Grabadora del dictado sobre NAudio <c>WaveInEvent</c>: 16 kHz, mono, 16 bits, en el micrófono que
/// guardó <see cref="PreferenciaMicrofono"/> (si sigue conectado) o en el predeterminado. Cada búfer se
/// entrega por <see cref="TrozoGrabado"/> y <see cref="Stop"/> devuelve la grabación como WAV.
/// </summary>
public sealed class AudioRecordingService : IGrabadorAudio, IDisposable
{
    private const int Frecuencia = 16000;
    private const int DispositivoPredeterminado = -1; // WAVE_MAPPER

    public event Action<byte[]>? TrozoGrabado;

    public bool EntregaTrozos => true;
    public int FrecuenciaTrozos => Frecuencia;

    private sealed class Sesion
    {
        public WaveInEvent? Entrada;
        public readonly MemoryStream Pcm = new();
        public readonly ManualResetEventSlim Parada = new();
        public volatile bool Descartada;
    }

    private readonly object _lock = new();
    private Sesion? _sesion;

    public bool IsRecording { get { lock (_lock) return _sesion != null; } }

    /// <summary>
    /// Micrófonos de captura. El id es el nombre del dispositivo (con <c>#n</c> si se repite), que sigue
    /// valiendo aunque cambie el orden al conectar o quitar dispositivos.
    /// </summary>
    public static List<MicrofonoDictado> ListarMicrofonos()
    {
        var lista = new List<MicrofonoDictado>();
        for (var i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            var nombre = WaveInEvent.GetCapabilities(i).ProductName;
            var repetidos = lista.Count(m => m.Nombre == nombre);
            lista.Add(new MicrofonoDictado(repetidos == 0 ? nombre : $"{nombre} #{repetidos + 1}", nombre));
        }
        return lista;
    }

    private static int DispositivoElegido()
    {
        var id = PreferenciaMicrofono.Leer();
        if (id == null) return DispositivoPredeterminado;
        var indice = ListarMicrofonos().FindIndex(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
        if (indice < 0) Console.WriteLine($"[Dictado] El micrófono elegido '{id}' no está conectado: se usa el predeterminado");
        return indice < 0 ? DispositivoPredeterminado : indice;
    }

    /// <summary>
    /// Empieza a grabar. Si el micrófono no abre, la sesión sigue abierta sin audio y <see cref="Stop"/>
    /// devuelve un WAV vacío (el orquestador lo trata como "sin audio").
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_sesion != null) return;
            var sesion = new Sesion();
            try
            {
                // Sin contexto de sincronización NAudio avisa de la parada en su propio hilo: Stop, llamado
                // desde la UI, la espera sin bloquearse a sí mismo.
                var contexto = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(null);
                WaveInEvent entrada;
                try { entrada = new WaveInEvent(); }
                finally { SynchronizationContext.SetSynchronizationContext(contexto); }
                entrada.DeviceNumber = DispositivoElegido();
                entrada.WaveFormat = new WaveFormat(Frecuencia, 16, 1);
                entrada.BufferMilliseconds = 100;
                entrada.DataAvailable += (_, e) => AlLlegarAudio(sesion, e.Buffer, e.BytesRecorded);
                entrada.RecordingStopped += (_, e) =>
                {
                    if (e.Exception != null) Console.WriteLine($"[Dictado] La grabación se cortó: {e.Exception.Message}");
                    sesion.Parada.Set();
                };
                sesion.Entrada = entrada;
                entrada.StartRecording();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Dictado] No se pudo abrir el micrófono: {ex.Message}");
                sesion.Entrada?.Dispose();
                sesion.Entrada = null;
                sesion.Parada.Set();
            }
            _sesion = sesion;
        }
    }

    private void AlLlegarAudio(Sesion sesion, byte[] buffer, int bytes)
    {
        if (bytes <= 0 || sesion.Descartada) return;
        var trozo = buffer.AsSpan(0, bytes).ToArray();
        lock (sesion.Pcm) sesion.Pcm.Write(trozo);
        try { TrozoGrabado?.Invoke(trozo); }
        catch (Exception ex) { Console.WriteLine($"[Dictado] Error entregando un trozo de audio: {ex.Message}"); }
    }

    /// <summary>Para y devuelve el WAV (cabecera de 44 bytes + PCM); vacío si no había grabación o audio.</summary>
    public byte[] Stop()
    {
        var sesion = Soltar();
        if (sesion == null) return Array.Empty<byte>();
        // Los últimos búferes llegan hasta que NAudio avisa de la parada.
        sesion.Entrada?.StopRecording();
        sesion.Parada.Wait(1000);
        sesion.Entrada?.Dispose();
        byte[] pcm;
        lock (sesion.Pcm) pcm = sesion.Pcm.ToArray();
        return pcm.Length == 0 ? Array.Empty<byte>() : Wav(pcm);
    }

    /// <summary>Para y descarta lo grabado.</summary>
    public void Cancel()
    {
        var sesion = Soltar();
        if (sesion == null) return;
        sesion.Descartada = true;
        sesion.Entrada?.StopRecording();
        sesion.Parada.Wait(1000);
        sesion.Entrada?.Dispose();
    }

    private Sesion? Soltar()
    {
        lock (_lock)
        {
            var sesion = _sesion;
            _sesion = null;
            return sesion;
        }
    }

    private static byte[] Wav(byte[] pcm)
    {
        using var ms = new MemoryStream(44 + pcm.Length);
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8);
        w.Write(36 + pcm.Length);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);                 // tamaño del bloque fmt
        w.Write((short)1);           // PCM
        w.Write((short)1);           // mono
        w.Write(Frecuencia);
        w.Write(Frecuencia * 2);     // bytes por segundo
        w.Write((short)2);           // bytes por muestra
        w.Write((short)16);          // bits por muestra
        w.Write("data"u8);
        w.Write(pcm.Length);
        w.Write(pcm);
        w.Flush();
        return ms.ToArray();
    }

    public void Dispose() => Cancel();
}
