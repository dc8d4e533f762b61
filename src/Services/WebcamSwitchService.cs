using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

namespace AccessibleGameControls.Services;

/// <summary>
/// Détection de mouvement dans des zones d'une webcam pour déclencher un interrupteur.
/// Tourne dans une tâche de fond ; l'UI s'abonne aux événements PreviewReady / MotionLevel
/// pour le retour visuel (vert = zone sélectionnée pour la preview, jaune sinon).
/// </summary>
public sealed class WebcamSwitchService : IDisposable
{
    /// <summary>
    /// Per-zone runtime state. Prev holds the previous grayscale crop of the zone, used for frame
    /// differencing.
    /// </summary>
    private sealed class ZoneRt
    {
        public double X, Y, W, H;              // 0..1
        public int Sensitivity;                 // 1..100
        public int CooldownMs;
        public Mat Prev;
        public DateTime Last = DateTime.MinValue;
    }

    /// <summary>
    /// Guards _zones so SetZones and Stop can swap or release Prev mats while the capture loop is
    /// reading them.
    /// </summary>
    private readonly object _zonesLock = new();
    private List<ZoneRt> _zones = new();
    private CancellationTokenSource _cts;
    private Task _loop;
    private volatile bool _running;

    public int CameraIndex { get; set; }
    /// <summary>Index de la zone à afficher en surbrillance verte (-1 = aucune).</summary>
    public int PreviewZoneIndex { get; set; }
    /// <summary>Si false, plus d'encodage des images (économie CPU/GPU pour les setups sans retour visuel).</summary>
    public bool PreviewEnabled { get; set; } = true;

    /// <summary>Émis à chaque frame avec les bytes BMP de l'image à afficher.</summary>
    public event Action<byte[]> PreviewReady;
    /// <summary>Émis à chaque frame avec la surface dynamique (0..1) de la zone sélectionnée.</summary>
    public event Action<double> MotionLevel;
    /// <summary>Émis quand une zone déclenche (index 0-based).</summary>
    public event Action<int> Triggered;
    /// <summary>Diagnostic : état de la caméra (ex: introuvable) à afficher dans l'UI.</summary>
    public event Action<string> StatusChanged;
    public bool IsRunning => _running;

    public void SetZones(IEnumerable<WebcamZoneConfig> zones)
    {
        lock (_zonesLock)
        {
            // Old Prev mats are released before the list is replaced, so new zones always start
            // without a reference frame.
            foreach (var z in _zones) { try { z.Prev?.Dispose(); } catch { } }
            _zones = new List<ZoneRt>();
            foreach (var z in zones)
                _zones.Add(new ZoneRt
                {
                    X = z.X, Y = z.Y, W = z.W, H = z.H,
                    Sensitivity = z.Sensitivity, CooldownMs = z.CooldownMs
                });
        }
    }

    public void Start()
    {
        // Start is ignored while running; a second call neither opens another camera nor creates
        // another loop. A loop that Stop left in a camera read is waited for before the new one
        // opens the camera.
        if (_running) return;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _running = true;
        _loop = (_loop ?? Task.CompletedTask).ContinueWith(_ => Boucle(token), token, TaskContinuationOptions.LazyCancellation, TaskScheduler.Default);
    }

    public void Stop()
    {
        if (!_running) return;
        try { _cts?.Cancel(); } catch { }
        // Waits at most 1.5 s; if the loop is still stuck in a camera read, _running is cleared
        // anyway, and that cancelled loop leaves the flag alone when it ends.
        try { _loop?.Wait(1500); } catch { }
        _running = false;

        lock (_zonesLock)
        {
            // Prev is nulled so the first frame after a restart only primes the reference instead
            // of diffing against a stale image.
            foreach (var z in _zones) { try { z.Prev?.Dispose(); } catch { } z.Prev = null; }
        }
    }

    private void Boucle(CancellationToken token)
    {
        VideoCapture cap = null;
        try
        {
            // Essayer d'abord DirectShow, puis l'API par défaut
            cap = new VideoCapture(CameraIndex, VideoCaptureAPIs.DSHOW);
            if (!cap.IsOpened())
            {
                try { cap.Dispose(); } catch { }
                cap = new VideoCapture(CameraIndex, VideoCaptureAPIs.ANY);
            }

            if (!cap.IsOpened())
            {
                StatusChanged?.Invoke("Caméra introuvable. Vérifiez qu'aucune autre application ne l'utilise.");
                if (!token.IsCancellationRequested) _running = false;
                return;
            }

            StatusChanged?.Invoke("Caméra active.");

            int badCount = 0;
            while (!token.IsCancellationRequested)
            {
                using var frame = new Mat();
                // Empty reads are retried every 30 ms; the warning is sent once, at exactly 30
                // failures, about 0.9 s of sleep.
                if (!cap.Read(frame) || frame.Empty())
                {
                    // Certaines caméras ne répondent pas du premier coup après l'ouverture.
                    badCount++;
                    if (badCount == 30)
                    {
                        StatusChanged?.Invoke("Caméra détectée, mais aucune image reçue. Essayez une autre caméra, ou vérifiez l'autorisation caméra de Windows (Paramètres → Confidentialité → Caméra → « applications de bureau »).");
                    }
                    Thread.Sleep(30);
                    continue;
                }
                if (badCount > 0) { badCount = 0; StatusChanged?.Invoke("Caméra active."); }

                using var gray = new Mat();
                Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                // Blurring before differencing keeps single-pixel sensor noise from counting as
                // motion.
                Cv2.GaussianBlur(gray, gray, new Size(5, 5), 0);

                int fullW = gray.Width, fullH = gray.Height;

                lock (_zonesLock)
                {
                    for (int zi = 0; zi < _zones.Count; zi++)
                    {
                        var z = _zones[zi];
                        // Zone fractions become pixels. x and y stay at least 2 px from the right
                        // and bottom edges, and w and h are at least 2 and fit inside the frame.
                        // Example: 640 wide, X=0.9, W=0.2 gives x=576, w=64.
                        int x = Clamp((int)(z.X * fullW), 0, fullW - 2);
                        int y = Clamp((int)(z.Y * fullH), 0, fullH - 2);
                        int w = Clamp((int)(z.W * fullW), 2, fullW - x);
                        int h = Clamp((int)(z.H * fullH), 2, fullH - y);

                        var rect = new Rect(x, y, w, h);
                        using var roi = new Mat(gray, rect);

                        double motion = 0;
                        // A diff is computed only when the previous crop has the same size; a
                        // resized zone or camera just re-primes.
                        if (z.Prev != null && z.Prev.Width == roi.Width && z.Prev.Height == roi.Height)
                        {
                            using var diff = new Mat();
                            Cv2.Absdiff(z.Prev, roi, diff);
                            using var thresh = new Mat();
                            // Seuil 14/255 : ignore le bruit du capteur tout en restant
                            // suffisamment sensible pour détecter un mouvement volontaire.
                            Cv2.Threshold(diff, thresh, 14, 255, ThresholdTypes.Binary);
                            int nonZero = Cv2.CountNonZero(thresh);
                            // Motion is the fraction of changed pixels. Example: 300 changed
                            // pixels in a 100×50 zone gives 0.06.
                            motion = (double)nonZero / (w * h);

                            if (zi == PreviewZoneIndex)
                                MotionLevel?.Invoke(motion);

                            double threshold = SeuilDepuisSensibilite(z.Sensitivity);
                            if (motion >= threshold)
                            {
                                var now = DateTime.UtcNow;
                                // With the initial Last of MinValue, the first detection always
                                // fires; later ones need CooldownMs to pass.
                                if ((now - z.Last).TotalMilliseconds >= z.CooldownMs)
                                {
                                    z.Last = now;
                                    Triggered?.Invoke(zi);
                                }
                            }
                        }

                        z.Prev?.Dispose();
                        // Cloned because roi shares memory with gray, which is disposed at the end
                        // of this iteration.
                        z.Prev = roi.Clone();

                        if (PreviewEnabled && PreviewReady != null)
                        {
                            bool selected = zi == PreviewZoneIndex;
                            var color = selected ? new Scalar(0, 220, 0) : new Scalar(0, 210, 210);
                            // Overlays are drawn after motion is computed, and on the colour
                            // frame, so they never affect the diff.
                            Cv2.Rectangle(frame, rect, color, selected ? 3 : 2);
                            Cv2.PutText(frame, (zi + 1).ToString(), new Point(x + 3, y + 18),
                                        HersheyFonts.HersheySimplex, 0.6, color, 2);
                        }
                    }
                }

                if (PreviewEnabled && PreviewReady != null)
                {
                    // BMP keeps encoding cheap per frame. Handlers are invoked on this background
                    // thread, not the UI thread.
                    Cv2.ImEncode(".bmp", frame, out var bytes);
                    PreviewReady?.Invoke(bytes);
                }
            }
        }
        catch (Exception ex)
        {
            try { StatusChanged?.Invoke("Erreur webcam : " + ex.Message); } catch { }
            Logger.Error(ex, "WebcamSwitchService boucle");
        }
        finally
        {
            try { cap?.Release(); } catch { }
            try { cap?.Dispose(); } catch { }
            // Cleared on every exit path so IsRunning reflects a loop that died from an error or a
            // missing camera; after a Stop the flag belongs to Stop and to the next Start.
            if (!token.IsCancellationRequested) _running = false;
        }
    }

    /// <summary>Sensibilité 1..100 -> seuil motion 0.05..0.0008 (plus la valeur est haute, plus on déclenche facilement).</summary>
    private static double SeuilDepuisSensibilite(int sens)
    {
        sens = Clamp(sens, 1, 100);
        // 1 -> threshold 0.05 (besoin de beaucoup de mouvement)
        // 50 -> 0.025 (mouvement modéré)
        // 100 -> 0.0008 (très sensible)
        double t = (sens - 1) / 99.0;
        // Linear interpolation. Example: sens=50 gives t≈0.495 and a threshold of about 0.0254.
        return 0.05 + (0.0008 - 0.05) * t;
    }

    private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }
}
