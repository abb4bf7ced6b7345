/*
 * Encodes bitmaps into H.264 Annex-B byte chunks with the Media Foundation H.264 encoder
 * transform. The constructor starts Media Foundation once per process, creates the transform,
 * applies codec settings through ICodecAPI, sets the output and then the input media type, and
 * begins streaming. Each Kodieren call scales the picture if needed, converts it to NV12 on the
 * CPU with InNv12, feeds one timestamped sample, and then drains all ready output through Abholen.
 * Abholen checks NAL types with NalArten and puts the stored SPS/PPS header in front of key frames
 * that lack one. Dispose signals end of stream and releases the COM objects.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace BriveTia;

// H.264-Kodierung über den Microsoft-H.264-Encoder-MFT (CLSID 6ca50344).
//
// Die Codec-Bindung (ICodecAPI) wird manuell gebunden. Der Kodierer läuft
// synchron mit NV12-Eingang (auf der CPU aus BGRA umgesetzt) und liefert
// Annex-B-NALs; Schlüsselbildern ohne eigenes SPS wird der Kopf (SPS/PPS)
// aus dem Ausgabetyp vorangestellt.
internal sealed class VideoKodierer : IDisposable
{
  #region Felder

  static readonly Guid ClsidH264 = new("6CA50344-051A-4DED-9779-A43305165E35");
  static readonly Guid IidTransform = new("bf94c121-5b05-4e6f-8000-ba98961414b2");

  // CODECAPI_* — GUID-Werte aus codecapi.h.
  static readonly Guid ApiNiedrigeVerzoegerung = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
  static readonly Guid ApiRatenModus = new("1c0608e9-370c-4710-8a58-cb6181c42423");
  static readonly Guid ApiBitrate = new("f7222374-2144-4815-b550-a37f8e12ee52");
  static readonly Guid ApiSchluesselbild = new("398c1b98-8353-475a-9ef2-8f265d260345");
  static readonly Guid ApiGop = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
  static readonly Guid ApiQualitaetTempo = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
  // MF_MT_YUV_MATRIX: 1 = BT.709, in beiden Medientypen gesetzt.
  static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");

  // MF_E_TRANSFORM_NEED_MORE_INPUT / MF_E_TRANSFORM_STREAM_CHANGE
  const int MfETransformNeedMoreInput = unchecked((int)0xC00D6D72);
  const int MfETransformStreamChange = unchecked((int)0xC00D6D61);

  /// <summary>
  /// Shared by all instances, so MFStartup runs only on the first construction.
  /// </summary>
  static bool gestartet;
  readonly IMFTransform mft;
  readonly ICodecAPI api;
  /// <summary>
  /// True when the transform allocates its own output samples; otherwise Abholen supplies a sample
  /// holding a puffergroesse buffer on every ProcessOutput call.
  /// </summary>
  readonly bool liefertProben;
  readonly int puffergroesse;
  byte[] kopf;       // Kopf (SPS/PPS) aus GetOutputCurrentType
  /// <summary>
  /// Advanced by one frame duration per Kodieren call, so timestamps count frames rather than
  /// wall-clock time.
  /// </summary>
  long zeit;         // 100-ns-Zeitstempel der Eingabebilder

  #endregion
  #region Aufbau

  /// <summary>
  /// Context 1 is CLSCTX_INPROC_SERVER; the transform is created directly by CLSID.
  /// </summary>
  [DllImport("ole32.dll")]
  static extern int CoCreateInstance(in Guid clsid, nint outer, uint ctx, in Guid iid, out nint obj);

  // ICodecAPI (codecapi.h), von Vortice nicht mitgebracht; genutzt wird nur SetValue.
  [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface ICodecAPI
  {
    /// <summary>
    /// The unused methods stay declared so that SetValue keeps its vtable slot; their nint
    /// parameters are placeholders and are never passed.
    /// </summary>
    [PreserveSig] int IsSupported(in Guid api);
    [PreserveSig] int IsModifiable(in Guid api);
    [PreserveSig] int GetParameterRange(in Guid api, nint a, nint b, nint c);
    [PreserveSig] int GetParameterValues(in Guid api, nint a, nint b);
    [PreserveSig] int GetDefaultValue(in Guid api, nint a);
    [PreserveSig] int GetValue(in Guid api, nint a);
    /// <summary>
    /// UnmanagedType.Struct marshals the boxed value as a VARIANT, so a bool becomes VT_BOOL and a
    /// uint becomes VT_UI4. This is why callers pass typed literals such as 0u.
    /// </summary>
    [PreserveSig] int SetValue(in Guid api, [In][MarshalAs(UnmanagedType.Struct)] ref object wert);
  }

  public int Breite { get; }
  public int Hoehe { get; }
  public int Bitrate { get; }
  public int Fps { get; }

  // fps 2-30.
  public VideoKodierer(int breite, int hoehe, int bitrate, int fps)
  {
    // Clearing the low bit makes both dimensions even, because NV12 halves them for chroma;
    // 1366×767 becomes 1366×766.
    Breite = breite & ~1; Hoehe = hoehe & ~1; Bitrate = bitrate;
    Fps = Math.Clamp(fps, 2, 30);
    if (!gestartet) { MediaFactory.MFStartup().CheckError(); gestartet = true; }
    int hr = CoCreateInstance(ClsidH264, 0, 1, IidTransform, out nint z);
    if (hr < 0 || z == 0)
      throw new InvalidOperationException("H.264-Kodierer fehlt (" + hr.ToString("X8") + ")");
    mft = new IMFTransform(z);
    // If the transform does not expose ICodecAPI, api stays null and every Setzen call does
    // nothing, so the encoder keeps its defaults.
    try { api = (ICodecAPI)Marshal.GetObjectForIUnknown(z); } catch { api = null; }

    Setzen(ApiNiedrigeVerzoegerung, true);      // keine Lookahead-Bilder
    Setzen(ApiRatenModus, 0u);                  // CBR — die Leitung ist fix
    Setzen(ApiBitrate, (uint)bitrate);
    // The GOP length is counted in frames: 30 fps gives 600.
    Setzen(ApiGop, (uint)(Fps * 20));           // Schlüsselbild alle 20 s
    Setzen(ApiQualitaetTempo, 33u);             // Qualität gegen Tempo (0..100)

    uint breiteU = (uint)Breite, hoeheU = (uint)Hoehe, fpsU = (uint)Fps;
    // Media Foundation packs each pair into 64 bits with the first value in the high half:
    // 1280×720 becomes (1280<<32)|720. The rate fps/1 and the square pixel ratio 1/1 are packed
    // the same way.
    ulong groesse = ((ulong)breiteU << 32) | hoeheU, bildrate = ((ulong)fpsU << 32) | 1, seitenverhaeltnis = ((ulong)1 << 32) | 1;
    // Ausgabetyp: H.264 Baseline
    using (var t = MediaFactory.MFCreateMediaType())
    {
      t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
      t.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
      t.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
      t.Set(MediaTypeAttributeKeys.FrameSize, groesse);
      t.Set(MediaTypeAttributeKeys.FrameRate, bildrate);
      t.Set(MediaTypeAttributeKeys.PixelAspectRatio, seitenverhaeltnis);
      t.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);   // MFVideoInterlace_Progressive
      t.Set(MediaTypeAttributeKeys.Mpeg2Profile, 66u);        // Baseline
      t.Set(YuvMatrix, 1u);  // BT.709
      // The output type is set before the input type, because encoder transforms need the output
      // type before they accept an input type.
      mft.SetOutputType(0, t, 0);
    }
    // Eingabetyp: NV12 (aus InNv12)
    using (var t = MediaFactory.MFCreateMediaType())
    {
      t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
      t.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
      t.Set(MediaTypeAttributeKeys.FrameSize, groesse);
      t.Set(MediaTypeAttributeKeys.FrameRate, bildrate);
      t.Set(MediaTypeAttributeKeys.PixelAspectRatio, seitenverhaeltnis);
      t.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
      t.Set(YuvMatrix, 1u);
      mft.SetInputType(0, t, 0);
    }
    try
    {
      // The sequence header may be absent at this point; the catch leaves kopf null, and Abholen
      // then puts nothing in front of key frames.
      using (var t = mft.GetOutputCurrentType(0)) kopf = t.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader);
    }
    catch { kopf = null; }
    var info = mft.GetOutputStreamInfo(0);
    liefertProben = (info.Flags & 0x300) != 0;   // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
    // The fallback leaves room for a large frame: 1280×720 gives at least 1,843,200 bytes even if
    // info.Size is zero.
    puffergroesse = Math.Max(info.Size, Breite * Hoehe * 2);
    // Kodieren calls ProcessInput without sending further messages, so streaming has to be started
    // here.
    mft.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
    mft.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
  }

  // Ziel-Bitrate zur Laufzeit — CODECAPI_AVEncCommonMeanBitRate.
  public void BitrateSetzen(int bitrate) => Setzen(ApiBitrate, (uint)bitrate);

  /// <summary>
  /// Errors when setting a value are swallowed, so an unsupported option keeps the encoder's
  /// current value without notice.
  /// </summary>
  void Setzen(Guid g, object wert)
  {
    if (api == null) return;
    try { api.SetValue(g, ref wert); } catch { }
  }

  #endregion
  #region Kodieren

  // Ein Bild (bei Bedarf skaliert) als NV12 in einen Annex-B-Teilstrom;
  // null, wenn der Kodierer (noch) nichts liefert.
  public (byte[] Daten, bool Schluessel)? Kodieren(Bitmap bild, bool schluesselbild)
  {
    // The key-frame request is sent before the input so that it applies to this picture.
    if (schluesselbild) Setzen(ApiSchluesselbild, 1u);
    Bitmap skaliert = bild;
    if (bild.Width != Breite || bild.Height != Hoehe)
    {
      // The scaled copy uses 32bpp ARGB, the layout InNv12 locks, and the finally below disposes
      // it; the caller's bitmap is never disposed here.
      skaliert = new Bitmap(Breite, Hoehe, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      using var g = Graphics.FromImage(skaliert);
      g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
      g.DrawImage(bild, 0, 0, Breite, Hoehe);
    }
    try
    {
      // NV12 needs width×height luma bytes plus half as many interleaved chroma bytes: 1280×720
      // gives 1,382,400.
      using (var p = MediaFactory.MFCreateMemoryBuffer(Breite * Hoehe * 3 / 2))
      {
        p.Lock(out nint q0, out _, out _);
        try { InNv12(skaliert, q0); } finally { p.Unlock(); }
        // A new memory buffer reports zero valid bytes, so the length is set after the conversion
        // fills it.
        p.CurrentLength = Breite * Hoehe * 3 / 2;
        using var probe = MediaFactory.MFCreateSample();
        probe.AddBuffer(p);
        // At 30 fps each frame lasts 10,000,000/30 = 333,333 ticks of 100 ns, with the remainder
        // truncated.
        long dauer = 10_000_000L / Fps;
        probe.SampleTime = zeit; probe.SampleDuration = dauer; zeit += dauer;
        mft.ProcessInput(0, probe, 0);
      }
    }
    finally { if (skaliert != bild) skaliert.Dispose(); }
    // Output can lag behind input, so a call may return null and a later call may carry data from
    // earlier inputs.
    return Abholen();
  }

  (byte[] Daten, bool Schluessel)? Abholen()
  {
    using var ms = new MemoryStream();
    // Drains every ready output until the transform asks for more input; all chunks are joined
    // into one result.
    while (true)
    {
      Vortice.MediaFoundation.IMFSample probe = null;
      Vortice.MediaFoundation.IMFMediaBuffer puffer = null;
      if (!liefertProben)
      {
        probe = MediaFactory.MFCreateSample();
        puffer = MediaFactory.MFCreateMemoryBuffer(puffergroesse);
        probe.AddBuffer(puffer);
      }
      var ausgabe = new OutputDataBuffer { StreamID = 0, Sample = probe };
      var res = mft.ProcessOutput(0, 1, ref ausgabe, out _);
      try
      {
        // NEED_MORE_INPUT is the normal end of the drain, not a failure.
        if (res.Code == MfETransformNeedMoreInput) break;
        // On a stream change, the first available output type is applied again and its sequence
        // header replaces kopf before the loop retries.
        if (res.Code == MfETransformStreamChange)
        {
          using var t = mft.GetOutputAvailableType(0, 0);
          mft.SetOutputType(0, t, 0);
          try { kopf = t.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader); } catch { }
          continue;
        }
        res.CheckError();
        if (ausgabe.Sample == null) break;
        using var ganz = ausgabe.Sample.ConvertToContiguousBuffer();
        ganz.Lock(out nint z0, out _, out int laenge);
        try
        {
          var d = new byte[laenge];
          Marshal.Copy(z0, d, 0, laenge);
          ms.Write(d);
        }
        finally { ganz.Unlock(); }
      }
      finally { try { ausgabe.Events?.Dispose(); } catch { } if (liefertProben) try { ausgabe.Sample?.Dispose(); } catch { } puffer?.Dispose(); probe?.Dispose(); }
    }
    if (ms.Length == 0) return null;
    byte[] daten = ms.ToArray();
    // A chunk counts as a key frame when it contains an IDR slice. If it has no SPS of its own,
    // the stored header is copied in front so a decoder can start there.
    var (idr, sps) = NalArten(daten);
    // Schlüsselbild ohne SPS im Strom: den Kopf (SPS/PPS) aus dem Ausgabetyp voranstellen.
    if (idr && !sps && kopf != null && kopf.Length > 0)
    {
      var mit = new byte[kopf.Length + daten.Length];
      kopf.CopyTo(mit, 0); daten.CopyTo(mit, kopf.Length);
      daten = mit;
    }
    // The returned flag reflects whether the output contains an IDR slice, not whether
    // schluesselbild was requested.
    return (daten, idr);
  }

  // Schlüsselbild = NAL 5 (IDR) vorhanden; SPS = NAL 7 vorhanden.
  static (bool IDR, bool SPS) NalArten(byte[] d)
  {
    bool idr = false, sps = false;
    // Scans for the three-byte start code 00 00 01, which also matches the tail of the four-byte
    // form 00 00 00 01. The low five bits of the next byte give the type: 0x67 yields 7 (SPS) and
    // 0x65 yields 5 (IDR).
    for (int i = 0; i + 3 < d.Length; i++)
      if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1)
      {
        int typ = d[i + 3] & 0x1F;
        if (typ == 5) idr = true;
        else if (typ == 7) sps = true;
        // Together with the loop increment, the scan resumes right after the NAL header byte.
        i += 3;
      }
    return (idr, sps);
  }

  // BGRA → NV12, BT.709 mit begrenztem Bereich (Y 16..235); die Chroma wird
  // je 2×2-Block gemittelt.
  unsafe void InNv12(Bitmap bild, nint ziel)
  {
    var b = bild.LockBits(new Rectangle(0, 0, Breite, Hoehe),
      System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    try
    {
      // Source rows advance by the bitmap stride, which can exceed 4×width. The luma plane is
      // tightly packed with pitch breite, and the chroma plane starts right after it.
      byte* q0 = (byte*)b.Scan0; byte* z0 = (byte*)ziel;
      int stride = b.Stride, breite = Breite, hoehe = Hoehe;
      byte* uv0 = z0 + breite * hoehe;
      // Zeilenpaare parallel umsetzen
      System.Threading.Tasks.Parallel.For(0, hoehe / 2, zp =>
      {
        // Y je Pixel, zwei Pixel je Iteration
        for (int y = zp * 2; y < zp * 2 + 2; y++)
        {
          byte* r = q0 + (long)y * stride; byte* ry = z0 + (long)y * breite;
          int x = 0;
          for (; x + 1 < breite; x += 2)
          {
            // Bytes lie in memory order B, G, R, A, so r[2] is red and r[4..6] are the next
            // pixel's blue, green and red.
            int rot1 = r[2], gruen1 = r[1], blau1 = *r, rot2 = r[6], gruen2 = r[5], blau2 = r[4];
            // Fixed-point BT.709 limited range, scaled by 256: white (255,255,255) gives
            // (220·255+128)>>8 = 219, plus 16 = 235, and black gives 16.
            ry[x] = (byte)(((47 * rot1 + 157 * gruen1 + 16 * blau1 + 128) >> 8) + 16);
            ry[x + 1] = (byte)(((47 * rot2 + 157 * gruen2 + 16 * blau2 + 128) >> 8) + 16);
            r += 8;
          }
          if (x < breite)
          {
            ry[x] = (byte)(((47 * r[2] + 157 * r[1] + 16 * r[0] + 128) >> 8) + 16);
          }
        }
        byte* r0 = q0 + (long)zp * 2 * stride; byte* r1 = r0 + stride;
        byte* ur = uv0 + (long)zp * breite;
        for (int x = 0; x < breite; x += 2)
        {
          // Each sum covers the 2×2 block, so the later >>10 divides by 4 for the average and by
          // 256 for the fixed-point scale.
          int bb = *r0 + r0[4] + *r1 + r1[4];
          int gg = r0[1] + r0[5] + r1[1] + r1[5];
          int rr = r0[2] + r0[6] + r1[2] + r1[6];
          // Cb is stored first and Cr second, the NV12 UV order. For a gray block the Cr
          // coefficients cancel to exactly 128, while Cb lands at 127 or 128.
          ur[x] = (byte)Math.Clamp((((-26 * rr) - (87 * gg) + (112 * bb) + 512) >> 10) + 128, 0, 255);
          ur[x + 1] = (byte)Math.Clamp((((112 * rr) - (102 * gg) - (10 * bb) + 512) >> 10) + 128, 0, 255);
          r0 += 8; r1 += 8;
        }
      });
    }
    finally { bild.UnlockBits(b); }
  }

  public void Dispose()
  {
    // End of stream is signalled before the release, and failures are ignored so Dispose never
    // throws.
    try { mft.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero); } catch { }
    try { mft.Dispose(); } catch { }
    if (api != null) try { Marshal.ReleaseComObject(api); } catch { }
  }

  #endregion
}
