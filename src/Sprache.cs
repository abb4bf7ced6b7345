using System.Runtime.InteropServices;
using NAudio;
using NAudio.Wave;

namespace BriveTia;

/// <summary>Sprache in beide Richtungen: Mikrofon als 16 kHz/16 Bit/Mono-PCM an senden,
/// PCM der Gegenstelle auf den Lautsprecher. Geraete werden erst bei Gebrauch geoeffnet.</summary>
internal sealed class Sprache : IDisposable
{
    static readonly WaveFormat Format = new(16000, 16, 1);
    readonly Func<byte[], Task> senden;
    readonly object sperre = new();
    WaveInEvent? mikro;
    WaveOutEvent? ausgabe;
    BufferedWaveProvider? puffer;
    VolumeWaveProvider16? laut;
    bool ausgabeFehlt;
    float lautstaerke = 1;

    public Sprache(Func<byte[], Task> senden) => this.senden = senden;

    public int MikroGeraet { get; set; } = -1;
    public int LautsprecherGeraet { get; set; } = -1;
    public float Lautstaerke
    {
        get => lautstaerke;
        set { lautstaerke = value; if (laut != null) laut.Volume = value; }
    }
    public event Action<float>? Pegel;
    public bool MikroAn => mikro != null;

    /// <summary>Schaltet das Mikrofon; null bei Erfolg, sonst der Grund.</summary>
    public string? Mikrofon(bool an)
    {
        if (!an)
        {
            var m = mikro;
            mikro = null;
            try { m?.StopRecording(); return null; }  // aufgeraeumt wird in RecordingStopped
            catch (Exception ex) { return ex.Message; }
        }
        if (mikro != null) return null;
        var w = new WaveInEvent { DeviceNumber = MikroGeraet, WaveFormat = Format, BufferMilliseconds = 60 };
        w.DataAvailable += (_, e) =>
        {
            var d = new byte[e.BytesRecorded];
            Array.Copy(e.Buffer, d, d.Length);
            float spitze = 0;
            for (int i = 0; i + 1 < d.Length; i += 2) spitze = Math.Max(spitze, Math.Abs((float)BitConverter.ToInt16(d, i)));
            Pegel?.Invoke(spitze / 32768f);
            _ = senden(d);
        };
        w.RecordingStopped += (_, e) =>
        {
            if (e.Exception != null) Start.Sitzungslog("Mikrofon: " + e.Exception.Message);
            if (mikro == w) mikro = null;
            w.Dispose();
            Pegel?.Invoke(0);
        };
        try
        {
            w.StartRecording();
            mikro = w;
            return null;
        }
        catch (Exception ex)
        {
            try { w.Dispose(); } catch { }
            return ex.Message;
        }
    }

    /// <summary>Spielt PCM des Helfers; die Ausgabe entsteht beim ersten Aufruf.</summary>
    public void Abspielen(byte[] pcm)
    {
        lock (sperre)
        {
            if (ausgabe == null)
            {
                if (ausgabeFehlt) return;
                var a = new WaveOutEvent { DeviceNumber = LautsprecherGeraet, DesiredLatency = 200 };
                try
                {
                    puffer = new BufferedWaveProvider(Format) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(2) };
                    laut = new VolumeWaveProvider16(puffer) { Volume = lautstaerke };
                    a.Init(laut);
                    a.Play();
                    ausgabe = a;
                }
                catch (Exception ex)
                {
                    try { a.Dispose(); } catch { }
                    ausgabeFehlt = true;
                    Start.Sitzungslog("Lautsprecher: " + ex.Message);
                    return;
                }
            }
            puffer!.AddSamples(pcm, 0, pcm.Length);
        }
    }

    /// <summary>Verwirft die Ausgabe; der naechste Abspielen-Aufruf nimmt LautsprecherGeraet neu.</summary>
    public void AusgabeNeu()
    {
        lock (sperre)
        {
            var a = ausgabe;
            ausgabe = null;
            ausgabeFehlt = false;
            a?.Dispose();
        }
    }

    public static string[] Mikrofone() =>
        Enumerable.Range(0, WaveInEvent.DeviceCount).Select(i => WaveInEvent.GetCapabilities(i).ProductName).ToArray();

    public static string[] Lautsprecher() =>
        Enumerable.Range(0, WaveInterop.waveOutGetNumDevs()).Select(i =>
        {
            MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)i, out var c, Marshal.SizeOf<WaveOutCapabilities>()), "waveOutGetDevCaps");
            return c.ProductName;
        }).ToArray();

    public void Dispose()
    {
        Mikrofon(false);
        AusgabeNeu();
    }
}
