/*
 * Turns PCM into Robot 36 picture rows in two stages. Demodulator converts samples into an
 * instantaneous-frequency stream, and Robot36Decoder consumes it value by value through its Sample
 * callback. The decoder keeps the last 65536 frequencies in ring buffers, detects low-frequency
 * pulses, vets a VIS header once enough later audio exists, then fits a line clock from sync
 * pulses. Each line is read after its audio has passed. Everything happens synchronously inside
 * Process, and results leave as start, unsupported, rows and end events.
 */
using System;

namespace GartaNia {
  /// <summary>Decoded transmission notification delivered on the caller's context.</summary>
  public sealed class SstvEvent {
    public string Type;
    public string Outcome;
    public string Detail;
    /// <summary>
    /// First and Count belong to rows events; Outcome, Detail, Rows and Damaged belong to end
    /// events; Code belongs to unsupported events.
    /// </summary>
    public int First, Count, Rows, Damaged, Code;
    /// <summary>RGBA bytes for one even Robot 36 row, or for a two-row Y/V or Y/U flush.</summary>
    public byte[] Pixels;
  }

  /// <summary>Streaming FM discriminator: the audio is mixed down around 1900 Hz, low-passed by a
  /// 2.7 ms Kaiser-windowed FIR and decimated to about 12 kHz. Each output is the instantaneous
  /// frequency, or NaN when the signal is too weak.</summary>
  public sealed class Demodulator {
    readonly Action<double> emit;
    readonly int dec, n;
    readonly double[] h, re, im, cos, sin;
    int osc, pos, phase; double pr, pi;
    public readonly double Fs;

    /// <summary>
    /// Example at 44100 Hz: dec = round(3.675) = 4, so Fs = 11025, and n = round(119.07) = 119,
    /// already odd. c = 2000/44100 sets a 1000 Hz cutoff around the 1900 Hz mix. The oscillator
    /// table has 44100/gcd(44100, 1900) = 441 entries, which is exactly 19 cycles.
    /// </summary>
    public Demodulator(int rate, Action<double> emit) {
      if (rate < 8000 || rate > 192000) throw new ArgumentException("Unsupported sample rate");
      this.emit = emit;
      dec = Math.Max(1, (int)Math.Round(rate / 12000.0)); Fs = (double)rate / dec;
      // OR with 1 forces an odd tap count so that the filter has a centre tap.
      n = (int)Math.Round(0.0027 * rate) | 1; h = new double[n];
      re = new double[2 * n]; im = new double[2 * n];
      double sum = 0.0, c = 2000.0 / rate;
      for (int i = 0; i < n; i++) {
        double x = i - (n - 1) / 2.0;
        double sinc = x == 0 ? 1 : Math.Sin(Math.PI * c * x) / (Math.PI * c * x);
        // A windowed sinc with a Kaiser window of beta 6. The taps are then divided by their sum,
        // giving unity gain at DC after mixing.
        h[i] = c * sinc * Bessel(6 * Math.Sqrt(1 - Math.Pow(2.0 * i / (n - 1) - 1, 2)))
          / Bessel(6);
        sum += h[i];
      }
      for (int i = 0; i < n; i++) h[i] /= sum;
      // The table length is the shortest period after which the 1900 Hz phase repeats exactly, so
      // wrapping osc never drifts.
      int L = rate / Gcd(rate, 1900); cos = new double[L]; sin = new double[L];
      for (int i = 0; i < L; i++) {
        cos[i] = Math.Cos(-2 * Math.PI * 1900.0 * i / rate);
        sin[i] = Math.Sin(-2 * Math.PI * 1900.0 * i / rate);
      }
    }
    static int Gcd(int a, int b) { while (b != 0) { int t = a % b; a = b; b = t; } return a; }
    /// <summary>
    /// Series for the zeroth-order modified Bessel function, stopped when a term drops below 1e-12
    /// of the sum or after 39 terms.
    /// </summary>
    static double Bessel(double x) { double s = 1, t = 1; for (int i = 1; i < 40; i++) {
        t *= Math.Pow(x / 2 / i, 2); s += t; if (t < s * 1e-12) break; } return s; }

    public void Process(float[] input) {
      foreach (float value in input) {
        double sample = float.IsNaN(value) || float.IsInfinity(value) ? 0 : value;
        double i = sample * cos[osc], q = sample * sin[osc]; osc = (osc + 1) % cos.Length;
        // Each sample is stored at pos and at pos+n. After pos advances, the n newest values form
        // one contiguous slice starting at pos, so the convolution needs no wrap-around.
        re[pos] = re[pos + n] = i; im[pos] = im[pos + n] = q; pos = (pos + 1) % n;
        if (++phase < dec) continue; phase = 0; double I = 0, Q = 0;
        for (int k = 0; k < n; k++) { I += h[k] * re[pos + k]; Q += h[k] * im[pos + k]; }
        double m = Math.Sqrt(I * I + Q * Q);
        // The frequency is the phase step from the previous output (current times the conjugate of
        // previous), scaled by Fs/2π and added to 1900. For example, +0.2 rad at Fs 11025 adds
        // about 351 Hz. Magnitudes below 6e-4 give NaN, but the previous value is still updated.
        double f = m < 6e-4 ? double.NaN
          : 1900 + Math.Atan2(Q * pr - I * pi, I * pr + Q * pi) * Fs / (2 * Math.PI);
        pr = I; pi = Q;
        emit(f);
      }
    }
  }

  /// <summary>Robot 36 decoder. It checks the leader tones and the VIS code with its 1200 Hz start
  /// and stop bits, tracks the 9 ms line sync pulses, fits a 150 ms line clock and converts
  /// luminance and alternating chrominance into RGBA rows.</summary>
  public sealed class Robot36Decoder {
    /// <summary>
    /// Ring size in demodulated samples; Mask turns the absolute count into an index.
    /// </summary>
    const int Size = 65536, Mask = 65535;
    readonly Action<SstvEvent> emit;
    readonly Demodulator demod;
    readonly double fs;
    readonly double[] ma;
    readonly int maLen;
    readonly double maDelay;
    double maSum; int maPos;
    long count, ignoreUntil;
    /// <summary>
    /// offset is the estimated frequency error. origin and lineLen are the fitted line clock in
    /// samples, anchor is the header-derived line start, and nominal is 150 ms in samples.
    /// </summary>
    double pulseStart, offset, origin, anchor, nominal, lineLen;
    bool inPulse, receiving, fitted;
    int nextLine, lost, damaged;
    /// <summary>
    /// Maps a line index to the sample position of its matched sync tip.
    /// </summary>
    System.Collections.Generic.Dictionary<int, double> sync;
    float[][] y, c;
    readonly double[] freq = new double[Size], smooth = new double[Size];
    /// <summary>
    /// Pulse start and end pairs awaiting header checks.
    /// </summary>
    readonly System.Collections.Generic.Queue<double[]> pending =
      new System.Collections.Generic.Queue<double[]>();

    /// <summary>
    /// maLen is about 2.5 ms, forced odd. At Fs 11025, round(27.56) = 28, OR 1 gives 29, and
    /// maDelay is 14 samples. The averager is preloaded with 1900 and freq with NaN.
    /// </summary>
    public Robot36Decoder(int rate, Action<SstvEvent> emit) {
      this.emit = emit; demod = new Demodulator(rate, Sample); fs = demod.Fs;
      maLen = (int)Math.Round(0.0025 * fs) | 1; maDelay = (maLen - 1) / 2.0;
      ma = new double[maLen]; for (int i = 0; i < Size; i++) freq[i] = double.NaN;
      for (int i = 0; i < maLen; i++) ma[i] = 1900; maSum = 1900 * maLen;
    }
    public bool Receiving { get { return receiving; } }
    static double Clamp(double v, double a, double b) { return Math.Max(a, Math.Min(b, v)); }
    static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    int S(double t) { return (int)Math.Round(t * fs, MidpointRounding.AwayFromZero); }
    public void Process(float[] pcm) { demod.Process(pcm); }
    void Sample(double f) {
      // Invalid frequencies are stored as NaN in freq but enter the moving average as 1900.
      long sample = count; freq[sample & Mask] = f; double raw = Finite(f) ? f : 1900;
      maSum += raw - ma[maPos]; ma[maPos] = raw; maPos = (maPos + 1) % maLen;
      double smoothValue = maSum / maLen; smooth[sample & Mask] = smoothValue; count++;
      // Hysteresis: a pulse starts below 1290+offset and ends above 1350+offset. Both edges are
      // shifted back by maDelay to undo the averager's lag. A pulse still open after 0.5 s is
      // abandoned unreported.
      if (!inPulse) {
        if (smoothValue < 1290 + offset) { inPulse = true; pulseStart = sample - maDelay; }
      } else if (smoothValue > 1350 + offset) { inPulse = false; Pulse(pulseStart, sample - maDelay); }
      else if (sample - maDelay - pulseStart > fs * .5) inPulse = false;
      // A candidate is judged only once 0.645 s past its end has been buffered: the latest VIS
      // start at 0.345 s plus ten 30 ms bits.
      if (pending.Count > 0 && count >= pending.Peek()[1] + S(.645)) {
        double[] candidate = pending.Dequeue(); if (!receiving) Header(candidate[0], candidate[1]);
      }
      if (receiving) Ready();
    }
    void Pulse(double a, double b) {
      double width = (b - a) / fs;
      if (!receiving && width >= .005 && width <= .016 && b >= ignoreUntil && pending.Count < 8)
        pending.Enqueue(new[] { a, b });
      if (!receiving) return;
      double tip = b - .009 * fs; int index = (int)Math.Round((tip - origin) / lineLen);
      if (index < 0 || index > 240 || (!(width >= .006 && width <= .014) &&
          !(index == 0 && width <= .36))) return;
      double expected = origin + index * lineLen, residual = tip - expected;
      // Once fitted, the tolerance is 3 ms; before that it grows by 1.2% of a line per index. It
      // is always capped at 30% of a line. Example at Fs 11025, index 10, unfitted: 33.075 +
      // 198.45 ≈ 231.5 samples.
      double maximum = Math.Min(nominal * .3, fitted ? fs * .003 : fs * .003 + .012 * index * nominal);
      if (Math.Abs(residual) > maximum) return;
      // A repeat pulse for a line replaces the stored tip only if it is strictly closer to the
      // expected time.
      double old; if (sync.TryGetValue(index, out old) && Math.Abs(old - expected) <= Math.Abs(residual)) return;
      sync[index] = tip;
      MeanResult sample = Mean(b - S(.007), b - S(.002));
      // The span 7 ms to 2 ms before the pulse end should read 1200 Hz. A steady reading moves
      // offset 10% toward the error, which is clamped to ±150 Hz.
      if (sample.Valid > 0 && sample.Sd < 60) offset = .9 * offset + .1 * Clamp(sample.Value - 1200, -150, 150);
      Fit();
    }
    /// <summary>
    /// Averages the finite values of freq over the rounded range [a, b). The result is NaN with
    /// infinite Sd if the range is empty, lies beyond count, or has already been overwritten in the
    /// ring. An all-NaN range returns Valid 0.
    /// </summary>
    MeanResult Mean(double a, double b) {
      long first = (long)Math.Round(a), end = (long)Math.Round(b);
      if (first < 0 || end > count || end <= first || count - first > Size)
        return new MeanResult { Value = double.NaN, Sd = double.PositiveInfinity };
      double sum = 0, squares = 0; int valid = 0;
      for (long sample = first; sample < end; sample++) { double v = freq[sample & Mask]; if (!Finite(v)) continue; sum += v; squares += v * v; valid++; }
      double mean = sum / valid;
      return new MeanResult { Value = mean, Sd = Math.Sqrt(Math.Max(0, squares / valid - mean * mean)), Valid = valid };
    }
    /// <summary>
    /// a and b are the break pulse's edges. The leader segments before and after it must be steady,
    /// within 110 Hz of 1900 and within 40 Hz of each other. Their mean error becomes headerOffset.
    /// The VIS start is the first smoothed drop below 1550+headerOffset found 255–345 ms after b.
    /// </summary>
    void Header(double a, double b) {
      MeanResult leader = Mean(a - S(.110), a - S(.012)), first = Mean(b + S(.012), b + S(.280));
      if (leader.Valid < S(.080) || first.Valid < S(.200) || leader.Sd > 80 || first.Sd > 80 ||
          Math.Abs(leader.Value - 1900) > 110 || Math.Abs(first.Value - 1900) > 110 ||
          Math.Abs(leader.Value - first.Value) > 40) return;
      double headerOffset = Clamp((leader.Value + first.Value) / 2 - 1900, -100, 100);
      double header = -1; long searchEnd = (long)Math.Ceiling(b + S(.345) + maDelay);
      for (long sample = (long)Math.Ceiling(b + S(.255) + maDelay); sample < searchEnd && sample < count; sample++) {
        if (smooth[sample & Mask] < 1550 + headerOffset) { header = sample - maDelay; break; }
      }
      if (header < 0) return;
      // Each 30 ms bit is averaged with 5 ms trimmed from both sides. Bits 0 and 9 must read 1200
      // Hz.
      int bit = S(.030); int half = S(.005); double[] bits = new double[10];
      for (int i = 0; i < bits.Length; i++) {
        MeanResult value = Mean(header + i * bit + half, header + (i + 1) * bit - half);
        if (value.Valid < (bit - 2 * half) * .8 || value.Sd > 90) return;
        bits[i] = value.Value - headerOffset;
      }
      if (Math.Abs(bits[0] - 1200) > 70 || Math.Abs(bits[9] - 1200) > 70) return;
      int code = 0, ones = 0;
      // A reading nearer 1100 Hz is a 1 and one nearer 1300 Hz is a 0. The first seven bits form
      // the code, least significant first, and the eighth makes the total count of ones even.
      // Example: code 8 needs data bit 4 and the parity bit at 1100 Hz, giving 1<<3 = 8 and ones =
      // 2.
      for (int v = 1; v <= 8; v++) {
        double zero = Math.Abs(bits[v] - 1100), one = Math.Abs(bits[v] - 1300);
        if (Math.Min(zero, one) > 70) return;
        int bitValue = zero < one ? 1 : 0; ones += bitValue;
        if (v <= 7) code |= bitValue << (v - 1);
      }
      if (ones % 2 != 0) return;
      // Pulses that end before the stop bit's end are not queued afterwards.
      ignoreUntil = (long)(header + 10.0 * bit);
      if (code != 8) { emit(new SstvEvent { Type = "unsupported", Code = code }); return; }
      // Only code 8 starts reception. The clock starts at the stop bit's end with a nominal 150 ms
      // line.
      offset = headerOffset; receiving = true; origin = header + 10.0 * bit; anchor = origin;
      nominal = .150 * fs; lineLen = nominal; sync = new System.Collections.Generic.Dictionary<int,double>();
      fitted = false; nextLine = 0; lost = 0; damaged = 0; pending.Clear();
      y = new float[240][]; c = new float[240][]; emit(new SstvEvent { Type = "start" });
    }
    /// <summary>
    /// Least-squares fit of tip against line index, with anchor counted twice at index 0. The slope
    /// is updated only with three or more pulses spanning at least four lines, and is clamped to
    /// ±1% of nominal. The intercept is recomputed on every call.
    /// </summary>
    void Fit() {
      double points = 2, sumX = 0, sumY = 2 * anchor, sumXX = 0, sumXY = 0;
      int first = 999, last = -1;
      foreach (var pair in sync) { int x = pair.Key; double y = pair.Value;
        points++; sumX += x; sumY += y; sumXX += x * x; sumXY += x * y; first = Math.Min(first, x); last = Math.Max(last, x); }
      if (sync.Count >= 3 && last - first >= 4) {
        double denominator = points * sumXX - sumX * sumX;
        if (Math.Abs(denominator) > 1e-9) { lineLen = Clamp((points * sumXY - sumX * sumY) / denominator,
          nominal * .99, nominal * 1.01); fitted = true; }
      }
      origin = (sumY - lineLen * sumX) / points;
    }
    void Ready() {
      while (receiving && nextLine < 240) { double start = origin + nextLine * lineLen;
        double margin = nextLine == 239 ? S(.004) : S(.016) + maDelay + 4;
        if (!fitted && nextLine < 8) margin = Math.Max(margin, (8 - nextLine) * lineLen);
        if (count < start + lineLen + margin) return;
        // Dropping an entire line would shift every visible row, so late decoding fails instead.
        if (count - start > Mask - 15) { Finish("partial", "Audio processing fell behind."); return; }
        Line(nextLine, start); nextLine++;
        if (lost >= 10) { Finish("partial", "Picture signal lost. Waiting for the next transmission."); return; }
      }
      if (receiving && nextLine >= 240) Finish(damaged > 0 ? "damaged" : "complete",
        damaged > 0 ? "Picture received with damaged rows." : "Picture received.");
    }
    /// <summary>
    /// Coverage-weighted mean of freq over a fractional sample span, skipping NaN; under 30%
    /// coverage yields NaN. Frequencies of 1500–2300 Hz (after offset) map to 0–255, so 1900 Hz
    /// gives 127.5.
    /// </summary>
    double Pixel(double left, double right) { double weighted = 0, coverage = 0;
      for (long sample = (long)Math.Floor(left); sample < Math.Ceiling(right); sample++) {
        double s = Math.Min(right, sample + 1.0) - Math.Max(left, sample); double v = freq[sample & Mask];
        if (s > 0 && Finite(v)) { weighted += s * v; coverage += s; } }
      return coverage < (right - left) * .3 ? double.NaN : Clamp((weighted / coverage - offset - 1500) * 255 / 800, 0, 255);
    }
    /// <summary>
    /// scale stretches the nominal timings by the fitted line length. Luminance spans 88 ms
    /// starting at 12 ms, and chrominance spans 44 ms starting at 106 ms, each split into 320
    /// pixels. The outer halves of the first and last pixels are skipped, and missing values become
    /// 128.
    /// </summary>
    void Line(int n, double start) { const int width = 320; double scale = fs * lineLen / nominal;
      double luminance = .088 * scale / width, chrominance = .044 * scale / width;
      var row = new float[width]; var colour = new float[width]; int interpolated = 0;
      for (int x = 0; x < width; x++) { double leftEdge = x == 0 ? .5 : 0, rightEdge = x == width - 1 ? .5 : 0;
        double v = Pixel(start + .012 * scale + (x + leftEdge) * luminance, start + .012 * scale + (x + 1 - rightEdge) * luminance);
        if (!Finite(v)) { interpolated++; v = 128; } row[x] = (float)v;
        v = Pixel(start + .106 * scale + (x + leftEdge) * chrominance,
                  start + .106 * scale + (x + 1 - rightEdge) * chrominance);
        if (!Finite(v)) { interpolated++; v = 128; } colour[x] = (float)v; }
      // A line counts as found if a pulse matched its own index or the next one. It is damaged if
      // it was not found, or if more than 80 of its 640 luma and chroma reads were filled in.
      y[n] = row; c[n] = colour; bool found = sync.ContainsKey(n) || sync.ContainsKey(n + 1);
      lost = found ? 0 : lost + 1; if (!found || interpolated > width / 4) damaged++;
      // An odd line completes a pair: both rows are emitted with this line's chroma as U and the
      // even line's as V, then their buffers are released.
      if (n % 2 == 1) { Rows(n - 1, 2, colour, c[n - 1]); y[n - 1] = y[n] = c[n - 1] = c[n] = null; }
    }
    /// <summary>
    /// Converts studio-range YUV to RGBA using fixed-point BT.601 coefficients scaled by 256.
    /// Missing chroma counts as neutral 128, so Y = 16 with no chroma gives black.
    /// </summary>
    void Rows(int first, int rows, float[] u, float[] v) {
      const int width = 320; byte[] pixels = new byte[width * rows * 4];
      for (int row = 0; row < rows; row++) for (int x = 0; x < width; x++) {
        double luma = 298.082 * (y[first + row][x] - 16);
        double u2 = (u == null ? 128 : u[x]) - 128, v2 = (v == null ? 128 : v[x]) - 128;
        int o = (row * width + x) * 4;
        pixels[o] = (byte)Math.Round(Clamp((luma + 408.583 * v2) / 256, 0, 255));
        pixels[o + 1] = (byte)Math.Round(Clamp((luma - 100.291 * u2 - 208.120 * v2) / 256, 0, 255));
        pixels[o + 2] = (byte)Math.Round(Clamp((luma + 516.411 * u2) / 256, 0, 255)); pixels[o + 3] = 255; }
      emit(new SstvEvent { Type = "rows", First = first, Count = rows, Pixels = pixels });
    }
    /// <summary>
    /// Does nothing when idle. Otherwise pending candidates are cleared, ignoreUntil moves to now,
    /// offset resets, and the end event reports how many lines were read.
    /// </summary>
    public void Finish(string outcome = "partial", string detail = "Reception stopped.") {
      if (!receiving) return;
      // An even row still waiting for its partner is emitted on its own so it is not lost.
      int committed = nextLine - 1;
      if (committed >= 0 && committed % 2 == 0 && y[committed] != null) Rows(committed, 1, null, c[committed]);
      receiving = false; pending.Clear(); ignoreUntil = count; offset = 0;
      emit(new SstvEvent { Type = "end", Outcome = outcome, Detail = detail, Rows = nextLine, Damaged = damaged });
    }
    struct MeanResult { public double Value, Sd; public int Valid; }
  }
}
