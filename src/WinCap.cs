/*
 * Captures one window repeatedly and writes each frame to stdout as a 4-byte length followed by
 * JPEG bytes, or prints visible top-level windows as JSON when listing. Each capture turn copies
 * the window's client area from the screen when its centre is not covered. Otherwise it falls back
 * to PrintWindow into a whole-window bitmap and crops the client area out of it. CuadroVacio
 * judges each result; empty results trigger a full-content PrintWindow retry, a one-time switch to
 * a sibling "Main" window of a mirroring process, or a resend of the last good JPEG. Bitmaps,
 * Graphics objects and the JPEG buffer are reused across turns and rebuilt only when sizes change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

// wincap: captura frames de una ventana y los vuelca al stdout con el protocolo
//  [4 bytes longitud little-endian][JPEG] repetido (hasta que cierren stdout o el proceso).
//
// Captura (en este orden de preferencia):
//  1) Copia de pantalla del area cliente si la ventana esta visible y no tapada.
//  2) PrintWindow: renderiza la ventana sin depender de que este en primer plano.
//  3) Si el frame sale vacio, se reintenta PrintWindow con renderizado completo.
//
// Si los frames siguen vacios mas de 1,2 s y la ventana es de una app de espejo
// conocida, se pasa a su ventana principal (y se vuelve atras una sola vez).
// Mientras el frame sale vacio se reenvia el ultimo frame bueno.
//
// Modos:
//  - wincap.exe list                       -> lista ventanas visibles (JSON).
//  - wincap.exe capture <hwnd> [fps=10] [maxW=1280] [print|screen]
//      fps   -> fps pedidos, limitados a 5..30 (0 o menos = 30).
//      maxW  -> ancho maximo del frame; 0 = original. Si el area es mayor, se reduce.
static class WinCap
{
    /// <summary>
    /// Win32 values for GetAncestor, GetWindowLong and DwmGetWindowAttribute; the two
    /// extended-style bits are the ones VentanaInvisible tests.
    /// </summary>
    const uint GA_ROOT = 2;
    const int GWL_EXSTYLE = -20;
    const long WS_EX_TOOLWINDOW = 0x00000080L;
    const long WS_EX_LAYERED = 0x00080000L;
    const int DWMWA_CLOAKED = 14;

    // ---------------- imports Win32 ----------------
    [DllImport("user32.dll")]
    static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
    [DllImport("user32.dll")]
    static extern bool GetClientRect(IntPtr hWnd, out RECT r);
    [DllImport("user32.dll")]
    static extern bool ClientToScreen(IntPtr hWnd, ref POINT p);
    [DllImport("user32.dll")]
    static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr hWnd, StringBuilder t, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")]
    static extern bool IsWindow(IntPtr hWnd);
    /// <summary>
    /// Returning false from the callback stops enumeration early. Both callers pass lambdas that
    /// capture locals, which works because EnumWindows runs them synchronously before it returns.
    /// </summary>
    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr l);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);
    // Hace el temporizador del sistema hasta de 1 ms mientras dure el proceso, para que
    // Sleep() pida tiempos cortos de verdad en vez de redondearse a 15 ms.
    [DllImport("winmm.dll")]
    static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")]
    static extern uint timeEndPeriod(uint ms);
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")]
    static extern bool GetLayeredWindowAttributes(IntPtr hWnd, out uint cKey, out byte bAlpha, out uint dwFlags);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out int val, int size);

    // Comprueba si el centro de la region pertenece a la ventana (no esta tapada).
    static bool RegionVisible(IntPtr hwnd, int x, int y, int w, int h)
    {
        // Only the centre pixel is probed. For example, a region at x=100 with w=800 tests x=500.
        // Both the target and the window found there are reduced to their root ancestors, so a
        // child control of the target still counts as visible. An exception is treated as visible.
        try
        {
            IntPtr objetivo = GetAncestor(hwnd, GA_ROOT);
            if (objetivo == IntPtr.Zero) objetivo = hwnd;
            POINT pt = new POINT { X = x + w / 2, Y = y + h / 2 };
            IntPtr win = WindowFromPoint(pt);
            if (win != IntPtr.Zero)
            {
                IntPtr raiz = GetAncestor(win, GA_ROOT);
                if (raiz == IntPtr.Zero) raiz = win;
                if (raiz == objetivo) return true;
            }
            return false;
        }
        catch { return true; }
    }

    // ---------------- main ----------------
    static int Main(string[] args)
    {
        // Setting the encoding can fail on some consoles; listing still works without it.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        try
        {
            // With no arguments at all the tool lists windows, the same as with "list".
            if (args.Length == 0 || args[0] == "list")
            {
                DoList();
                return 0;
            }
            if (args[0] == "capture")
            {
                // The hwnd is given as a decimal number. A missing or non-numeric argument throws,
                // which the outer catch turns into exit code 1; an unknown mode gives exit code 2.
                long h = long.Parse(args[1]);
                int fps = args.Length > 2 ? int.Parse(args[2]) : 10;
                int maxW = args.Length > 3 ? int.Parse(args[3]) : 1280;
                string mode = args.Length > 4 ? args[4] : "print";
                // Only the exact text "screen" sets the flag; any other fifth argument leaves it
                // false.
                DoCapture(new IntPtr(h), fps, maxW, mode == "screen");
                return 0;
            }
            Console.Error.WriteLine("modo no reconocido: " + args[0]);
            return 2;
        }
        catch (Exception ex)
        {
            try { Console.Error.WriteLine(ex.ToString()); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// On 64-bit processes the pointer-sized GetWindowLongPtrW is tried first. If that entry point
    /// is missing, the 32-bit GetWindowLongW result is widened instead.
    /// </summary>
    static IntPtr ExStyle(IntPtr h)
    {
        if (IntPtr.Size == 8)
        {
            try { return GetWindowLongPtr64(h, GWL_EXSTYLE); }
            catch (EntryPointNotFoundException) { }
        }
        return new IntPtr(GetWindowLong32(h, GWL_EXSTYLE));
    }

    /// <summary>
    /// A window counts as invisible if DWM reports it cloaked, if it is a tool window, or if it is
    /// layered with alpha 0. Any exception falls through to false, so a window is kept when in
    /// doubt.
    /// </summary>
    static bool VentanaInvisible(IntPtr h)
    {
        try
        {
            int cloaked;
            // The DWM result is used only when the call returns 0 (S_OK); a failed call just moves
            // on to the style checks.
            if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;
            long ex = ExStyle(h).ToInt64();
            if ((ex & WS_EX_TOOLWINDOW) != 0) return true;
            uint key; byte alpha; uint flags;
            if ((ex & WS_EX_LAYERED) != 0
                && GetLayeredWindowAttributes(h, out key, out alpha, out flags) && alpha == 0) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Lowercase name fragments matched as substrings of the owning process name.
    /// </summary>
    static readonly string[] PROCESOS_ESPEJO = new string[]{
        "apower", "apowersoft", "apowermirror",
        "scrcpy", "mirroid", "vysor", "letsview", "airserver",
        "splashtop", "lonelyscreen", "spacedesk", "deskreen",
    };

    static bool EsProcesoEspejo(uint pid)
    {
        try
        {
            // The pid comes from GetWindowThreadProcessId; if the process has exited or cannot be
            // opened, the catch returns false.
            string nombre = Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant();
            foreach (var m in PROCESOS_ESPEJO)
            {
                if (nombre.Contains(m)) return true;
            }
        }
        catch { }
        return false;
    }
    // Si la ventana es de una app de espejo, busca otra ventana visible del mismo
    // proceso cuyo titulo termine en "Main".
    static IntPtr BuscarVentanaPrincipal(IntPtr hwndOriginal)
    {
        try
        {
            uint procesoOriginal;
            GetWindowThreadProcessId(hwndOriginal, out procesoOriginal);
            // The search runs only for windows owned by a process whose name matches
            // PROCESOS_ESPEJO; otherwise Zero means "no alternative window".
            if (!EsProcesoEspejo(procesoOriginal)) return IntPtr.Zero;
            IntPtr encontrada = IntPtr.Zero;
            EnumWindows((h, l) =>
            {
                // The same visibility filters as DoList apply, so the alternative is a window the
                // list mode would also show.
                if (!IsWindowVisible(h) || IsIconic(h) || VentanaInvisible(h)) return true;
                uint p;
                GetWindowThreadProcessId(h, out p);
                if (p != procesoOriginal) return true;
                // The requested window itself is skipped, so a requested window titled "...Main"
                // never returns itself.
                if (h == hwndOriginal) return true;
                int tl = GetWindowTextLength(h);
                if (tl <= 0) return true;
                var sb = new StringBuilder(tl + 1);
                GetWindowText(h, sb, sb.Capacity);
                string titulo = sb.ToString().Trim();
                if (titulo.Length == 0) return true;
                // Aceptar si el titulo termina en "Main"
                if (titulo.EndsWith(" Main", StringComparison.OrdinalIgnoreCase)
                    || titulo.EndsWith("Main", StringComparison.OrdinalIgnoreCase))
                {
                    // The first match in enumeration (Z) order wins; returning false stops
                    // EnumWindows.
                    encontrada = h;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return encontrada;
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>
    /// Emits one JSON array on a single line, ordered as EnumWindows delivers windows. Minimised,
    /// cloaked, tool, fully transparent, zero-sized and untitled windows are left out. Width and
    /// height come from the outer window rectangle.
    /// </summary>
    static void DoList()
    {
        var items = new List<string>();
        EnumWindows((h, l) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            if (VentanaInvisible(h)) return true;
            RECT r; GetWindowRect(h, out r);
            int w = r.Right - r.Left, hh = r.Bottom - r.Top;
            if (w <= 0 || hh <= 0) return true;
            int tl = GetWindowTextLength(h);
            if (tl <= 0) return true;
            var sb = new StringBuilder(tl + 1);
            GetWindowText(h, sb, sb.Capacity);
            string title = sb.ToString().Trim();
            if (title.Length == 0) return true;
            // Strings are built by hand; only the title needs escaping, through Esc, because the
            // other fields are numbers.
            items.Add("{\"hwnd\":" + h.ToInt64() + ",\"title\":\"" + Esc(title) + "\",\"w\":" + w + ",\"h\":" + hh + "}");
            return true;
        }, IntPtr.Zero);
        Console.WriteLine("[" + string.Join(",", items) + "]");
    }

    // Heuristica de "frame vacio": todo transparente, color casi uniforme o casi blanco.
    static bool CuadroVacio(Bitmap bmp)
    {
        try
        {
            // The frame is shrunk to 16x16, so the test always reads 256 samples whatever the
            // source size.
            using (var small = new Bitmap(16, 16))
            {
                using (var g = Graphics.FromImage(small))
                {
                    g.DrawImage(bmp, 0, 0, 16, 16);
                }
                var rect = new Rectangle(0, 0, 16, 16);
                // Format32bppArgb stores each pixel as B, G, R, A bytes, which is why blue is read
                // at offset 0 and alpha at offset 3.
                var bd = small.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int n = 0;
                    int minLum = 255, maxLum = 0;
                    int minR = 255, maxR = 0;
                    int minG = 255, maxG = 0;
                    int minB = 255, maxB = 0;
                    for (int y = 0; y < 16; y++)
                    {
                        IntPtr row = IntPtr.Add(bd.Scan0, y * bd.Stride);
                        // Each row is copied into a managed array before its pixels are read; the
                        // buffer is as wide as the stride, so any row padding is copied too but
                        // never read.
                        byte[] rowData = new byte[bd.Stride];
                        Marshal.Copy(row, rowData, 0, bd.Stride);
                        for (int x = 0; x < 16; x++)
                        {
                            int o = x * 4;
                            byte a = rowData[o + 3];
                            // Fully transparent samples are ignored. PrintWindow that paints
                            // nothing leaves the transparent fill from DoCapture, so such a frame
                            // ends with n == 0.
                            if (a == 0) continue;
                            byte b = rowData[o];
                            byte gg = rowData[o + 1];
                            byte r = rowData[o + 2];
                            // Integer luminance uses weights of 0.299, 0.587 and 0.114 scaled by
                            // 1000. For example, pure white 255,255,255 gives 255 and mid-grey
                            // 128,128,128 gives 128.
                            int lum = (r * 299 + gg * 587 + b * 114) / 1000;
                            if (lum < minLum) minLum = lum;
                            if (lum > maxLum) maxLum = lum;
                            if (r < minR) minR = r;
                            if (r > maxR) maxR = r;
                            if (gg < minG) minG = gg;
                            if (gg > maxG) maxG = gg;
                            if (b < minB) minB = b;
                            if (b > maxB) maxB = b;
                            n++;
                        }
                    }
                    if (n == 0) return true; // todo transparente
                    int spread = maxLum - minLum;
                    // Un frame "vacio" tipico de PrintWindow fallido tiene el mismo color
                    // en toda la ventana: sin dispersion visible en ningun canal.
                    int spanR = maxR - minR, spanG = maxG - minG, spanB = maxB - minB;
                    // Example: a solid grey window at 30,30,30 gives every span 0 and is empty. A
                    // dark page with white text gives a luminance spread near 255 and is kept.
                    if (spread < 6 && spanR < 8 && spanG < 8 && spanB < 8)
                        return true;
                    // Casi todo blanco: tambien se considera vacio.
                    if (minLum > 240) return true;
                    return false;
                }
                finally
                {
                    small.UnlockBits(bd);
                }
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs until stdout throws IOException. Window state is re-read every turn, so moves, resizes
    /// and the window disappearing are followed. ventanaPrincipal is looked up once, at start.
    /// </summary>
    static void DoCapture(IntPtr hwndPedido, int fps, int maxW, bool useScreen)
    {
        IntPtr h = hwndPedido;
        IntPtr ventanaPrincipal = BuscarVentanaPrincipal(hwndPedido);
        bool enPrincipal = false; // se captura la ventana principal del espejo en vez de la pedida
        bool swapUsado = false;  // el fallback solo se intenta una vez por sesion
        var stdout = Console.OpenStandardOutput();

        // Example: fps 0 gives 30, fps 3 gives 5, fps 60 gives 30. The interval is 1000/30 = 33 ms
        // at 30 fps and 100 ms at 10 fps.
        int fpsEfectivo = fps <= 0 ? 30 : Math.Max(5, Math.Min(30, fps)); // tope real 30 fps
        int intervalo = Math.Max(1, 1000 / fpsEfectivo);
        // Forzar temporizador de 1 ms para que las pausas se respeten con exactitud.
        try { timeBeginPeriod(1); } catch (Exception) { }
        var codec = GetEncoder(ImageFormat.Jpeg);
        var ep = new EncoderParameters(1);
        // JPEG quality 55 is fixed for every frame.
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 55L);
        // The stream is truncated with SetLength(0) before each encode; ToArray copies it out, so
        // stored frames are not overwritten by the next encode.
        var ms = new MemoryStream(256 * 1024); // reutilizado por frame

        Bitmap frame = null;     // imagen a resolucion NATIVA (lo que se captura)
        Bitmap printed = null;   // imagen completa de la ventana para PrintWindow
        Bitmap scaleDest = null; // imagen destino de la reduccion nativa -> maxW
        Graphics gFrame = null;
        Graphics gPrinted = null;
        Graphics gScale = null;
        int nativoW = 0, nativoH = 0;
        int printedW = 0, printedH = 0;
        int scaleW = 0, scaleH = 0;

        // A fully transparent brush combined with SourceCopy clears bitmaps to alpha 0. Pixels
        // left unpainted therefore read as transparent in CuadroVacio.
        using (var fondo = new SolidBrush(Color.FromArgb(0, 0, 0, 0)))
        {
            var sw = new Stopwatch();
            byte[] ultimoBueno = null; // frame "no vacio" reutilizado si los vacios se repiten
            bool capturaBuena = false; // ya obtuvimos al menos un frame con buen aspecto
            // Zero means no run of empty frames is in progress; the tick is set on the first empty
            // frame and cleared by any good one.
            int inicioVaciosTick = 0;
            int ultimoBuenoTick = 0;
            long statFrames = 0, statVacios = 0, statDWM = 0, statRepetido = 0, statPantalla = 0, statOculto = 0, statScale = 0;
            // Statistics go to stderr at most every 3 seconds, so stdout carries only frames.
            long proximoStatTick = Environment.TickCount + 3000;

            try
            {
                while (true)
                {
                    sw.Restart();
                    try
                    {
                        // A closed or hidden window does not end the session; the loop waits 300
                        // ms and checks again.
                        if (!IsWindow(h) || !IsWindowVisible(h))
                        {
                            Thread.Sleep(300);
                            continue;
                        }
                        RECT r;
                        GetWindowRect(h, out r);
                        int ww = r.Right - r.Left, hh = r.Bottom - r.Top;
                        if (ww <= 0 || hh <= 0) { Thread.Sleep(120); continue; }

                        POINT cp = new POINT();
                        int offX = 0, offY = 0;
                        int cw = ww, ch = hh;
                        RECT cr;
                        // The client origin in screen coordinates minus the window's top-left
                        // gives the offset used to crop PrintWindow output. Example: a window at
                        // left 100 with its client at 108 gives offX 8. If either call fails, the
                        // whole window rectangle is used with zero offsets.
                        if (GetClientRect(h, out cr) && ClientToScreen(h, ref cp))
                        {
                            offX = cp.X - r.Left;
                            offY = cp.Y - r.Top;
                            int nw = cr.Right - cr.Left, nh = cr.Bottom - cr.Top;
                            if (nw > 0 && nh > 0)
                            {
                                if (offX < 0) offX = 0;
                                if (offY < 0) offY = 0;
                                if (offX >= ww) offX = ww - 1;
                                if (offY >= hh) offY = hh - 1;
                                // The client size is clipped so the crop stays inside the window
                                // bitmap and is at least 1 pixel each way.
                                cw = Math.Max(1, Math.Min(nw, ww - offX));
                                ch = Math.Max(1, Math.Min(nh, hh - offY));
                            }
                        }

                        int outW = cw, outH = ch;
                        // Example: cw 1920, ch 1080, maxW 1280 gives outH = round(1080*1280/1920)
                        // = 720. With maxW 0, or a client already narrower than maxW, no scaling
                        // happens.
                        if (maxW > 0 && cw > maxW) { outH = (int)Math.Round((double)ch * maxW / cw); outW = maxW; }

                        // The native bitmap is rebuilt only when the client size changes; its
                        // Graphics is disposed before the bitmap it draws on.
                        if (frame == null || nativoW != cw || nativoH != ch)
                        {
                            if (gFrame != null) { gFrame.Dispose(); gFrame = null; }
                            if (frame != null) { frame.Dispose(); frame = null; }
                            frame = new Bitmap(cw, ch, PixelFormat.Format32bppPArgb);
                            gFrame = Graphics.FromImage(frame);
                            nativoW = cw; nativoH = ch;
                        }

                        bool ok = false;
                        // Starts as true so a minimised window skips the screen copy and goes
                        // straight to PrintWindow.
                        bool tapada = true;
                        if (cw > 0 && ch > 0)
                        {
                            if (IsIconic(h)) statOculto++;
                            else
                            {
                                tapada = !RegionVisible(h, cp.X, cp.Y, cw, ch);
                                if (tapada) statOculto++;
                            }
                        }
                        if (tapada) { ok = false; }
                        else
                        {
                            try
                            {
                                gFrame.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                                gFrame.FillRectangle(fondo, new Rectangle(0, 0, cw, ch));
                                // The screen copy takes whatever is on screen at those
                                // coordinates, which is why it runs only after RegionVisible
                                // confirms the centre belongs to this window.
                                gFrame.CopyFromScreen(cp.X, cp.Y, 0, 0, new Size(cw, ch), CopyPixelOperation.SourceCopy);
                                ok = true;
                                statPantalla++;
                            }
                            catch (Exception)
                            {
                                ok = false;
                            }
                        }
                        if (!ok)
                        {
                            // PrintWindow renders the whole window, so this bitmap uses the outer
                            // size; the client area is cropped from it at offX and offY.
                            if (printed == null || printedW != ww || printedH != hh)
                            {
                                if (gPrinted != null) { gPrinted.Dispose(); gPrinted = null; }
                                if (printed != null) { printed.Dispose(); printed = null; }
                                printed = new Bitmap(ww, hh, PixelFormat.Format32bppPArgb);
                                gPrinted = Graphics.FromImage(printed);
                                printedW = ww; printedH = hh;
                            }
                            gPrinted.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            gPrinted.FillRectangle(fondo, new Rectangle(0, 0, ww, hh));
                            // The HDC must be released in finally. While it is held, the Graphics
                            // object cannot be used for anything else.
                            IntPtr dc = gPrinted.GetHdc();
                            try { ok = PrintWindow(h, dc, 1); }
                            finally { gPrinted.ReleaseHdc(dc); }
                            // A failed PrintWindow sends nothing this turn; continue skips the
                            // normal pacing, so the 120 ms sleep stands in for it.
                            if (!ok) { Thread.Sleep(120); continue; }
                            gFrame.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            gFrame.DrawImage(printed, new Rectangle(0, 0, cw, ch), offX, offY, cw, ch, GraphicsUnit.Pixel);
                        }
                        bool vacio = CuadroVacio(frame);
                        if (vacio)
                        {
                            statVacios++;
                            if (inicioVaciosTick == 0) inicioVaciosTick = Environment.TickCount;
                            int desde = Environment.TickCount - ultimoBuenoTick;
                            // Within 400 ms of a good frame, an empty one is simply covered by the
                            // last good JPEG without the costlier retry. Before any good frame, or
                            // after a longer gap, PrintWindow is retried with full-content
                            // rendering (flag 2).
                            if (!capturaBuena || desde > 400)
                            {
                                if (printed == null || printedW != ww || printedH != hh)
                                {
                                    if (gPrinted != null) { gPrinted.Dispose(); gPrinted = null; }
                                    if (printed != null) { printed.Dispose(); printed = null; }
                                    printed = new Bitmap(ww, hh, PixelFormat.Format32bppPArgb);
                                    gPrinted = Graphics.FromImage(printed);
                                    printedW = ww; printedH = hh;
                                }
                                IntPtr dc = gPrinted.GetHdc();
                                try { PrintWindow(h, dc, 2); }
                                finally { gPrinted.ReleaseHdc(dc); }
                                statDWM++;
                                gFrame.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                                gFrame.DrawImage(printed, new Rectangle(0, 0, cw, ch), offX, offY, cw, ch, GraphicsUnit.Pixel);
                                // A good full render counts as a good capture: it is sent, kept as
                                // the fallback, and restarts both timers.
                                if (!CuadroVacio(frame)) { vacio = false; capturaBuena = true; ultimoBuenoTick = Environment.TickCount; inicioVaciosTick = 0; }
                            }
                            // After more than 1200 ms of continuous empty frames, capture moves
                            // once to the mirroring app's "Main" window. All good-frame state
                            // resets so that window is judged fresh; continue recaptures at once
                            // without pacing.
                            if (ventanaPrincipal != IntPtr.Zero && !enPrincipal && !swapUsado && inicioVaciosTick != 0 && Environment.TickCount - inicioVaciosTick > 1200)
                            {
                                enPrincipal = true;
                                h = ventanaPrincipal;
                                inicioVaciosTick = 0;
                                capturaBuena = false;
                                ultimoBuenoTick = 0;
                                continue; // recapturar con la ventana principal
                            }
                            // If the "Main" window also stays empty for 1200 ms, capture returns
                            // to the requested window. swapUsado then blocks both branches for the
                            // rest of the session.
                            if (enPrincipal && !swapUsado && inicioVaciosTick != 0 && Environment.TickCount - inicioVaciosTick > 1200)
                            { swapUsado = true; enPrincipal = false; h = hwndPedido; inicioVaciosTick = 0; capturaBuena = false; ultimoBuenoTick = 0; continue; }
                        }
                        else
                        {
                            capturaBuena = true;
                            ultimoBuenoTick = Environment.TickCount;
                            inicioVaciosTick = 0;
                        }

                        byte[] buf = null;
                        // An empty frame is replaced by the last good JPEG when one exists. Before
                        // the first good frame, the empty frame is encoded and sent but never
                        // stored as ultimoBueno.
                        if (vacio && ultimoBueno != null)
                        {
                            buf = ultimoBueno;
                            statRepetido++;
                        }
                        else if (outW == cw && outH == ch)
                        {
                            ms.SetLength(0);
                            frame.Save(ms, codec, ep);
                            if (ms.Length > 0)
                            {
                                buf = ms.ToArray();
                                if (!vacio) ultimoBueno = buf;
                            }
                        }
                        else
                        {
                            if (scaleDest == null || scaleW != outW || scaleH != outH)
                            {
                                if (gScale != null) { gScale.Dispose(); gScale = null; }
                                if (scaleDest != null) { scaleDest.Dispose(); scaleDest = null; }
                                scaleDest = new Bitmap(outW, outH, PixelFormat.Format32bppPArgb);
                                gScale = Graphics.FromImage(scaleDest);
                                scaleW = outW; scaleH = outH;
                            }
                            gScale.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                            gScale.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            // Bilinear downscaling from the full native frame into the outW x outH
                            // bitmap, reused while the output size is unchanged.
                            gScale.DrawImage(frame, new Rectangle(0, 0, outW, outH), 0, 0, cw, ch, GraphicsUnit.Pixel);
                            statScale++;
                            ms.SetLength(0);
                            scaleDest.Save(ms, codec, ep);
                            if (ms.Length > 0)
                            {
                                buf = ms.ToArray();
                                if (!vacio) ultimoBueno = buf;
                            }
                        }
                        // A frame whose encode produced no bytes is not sent, which keeps every
                        // length prefix followed by a real JPEG.
                        int l = (buf != null) ? buf.Length : 0;
                        if (l > 0)
                        {
                            statFrames++;
                            // BitConverter writes the machine byte order, which on Windows is the
                            // little-endian length the protocol expects.
                            var lenb = BitConverter.GetBytes(l);
                            stdout.Write(lenb, 0, 4);
                            stdout.Write(buf, 0, l);
                            // Flushing per frame lets the reader get each frame without waiting
                            // for the stream buffer to fill.
                            stdout.Flush();
                        }
                        // msTotal is the time spent so far in the current turn only, not an
                        // average.
                        if (Environment.TickCount >= proximoStatTick)
                        {
                            proximoStatTick = Environment.TickCount + 3000;
                            try
                            {
                                Console.Error.WriteLine("[wincap] hwnd=" + h.ToInt64()
                                    + " frames=" + statFrames
                                    + " vacios=" + statVacios
                                    + " fallbackDWM=" + statDWM
                                    + " repetidos=" + statRepetido
                                    + " pantalla=" + statPantalla
                                    + " oculto=" + statOculto
                                    + " escalado=" + statScale
                                    + " hayBueno=" + capturaBuena
                                    + " fpsPedido=" + fps
                                    + " fpsEfectivo=" + fpsEfectivo
                                    + " msTotal=" + (int)sw.ElapsedMilliseconds);
                                Console.Error.Flush();
                            }
                            catch { }
                        }
                    }
                    // The reader closed stdout: the capture ends.
                    catch (IOException) { return; }
                    catch (Exception) { }
                    // Example: a 100 ms interval with 37 ms spent sleeps 63 ms. An overrun still
                    // sleeps 1 ms, so the loop never spins without yielding.
                    int gastado = (int)sw.ElapsedMilliseconds;
                    int pausa = intervalo - gastado;
                    if (pausa < 1) pausa = 1;
                    Thread.Sleep(pausa);
                }
            }
            finally
            {
                // Reached only when the loop returns after IOException or an exception escapes.
                // Graphics objects are disposed before their bitmaps, and the 1 ms timer request
                // is undone.
                if (gFrame != null) gFrame.Dispose();
                if (gPrinted != null) gPrinted.Dispose();
                if (gScale != null) gScale.Dispose();
                if (frame != null) frame.Dispose();
                if (printed != null) printed.Dispose();
                if (scaleDest != null) scaleDest.Dispose();
                try { timeEndPeriod(1); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Returns the installed encoder whose format GUID matches, or null if none matches.
    /// </summary>
    static ImageCodecInfo GetEncoder(ImageFormat f)
    {
        foreach (var c in ImageCodecInfo.GetImageEncoders())
            if (c.FormatID == f.Guid) return c;
        return null;
    }

    /// <summary>
    /// Escapes backslashes first so that the backslashes added for quotes are not doubled again.
    /// Newlines, carriage returns and tabs become spaces, keeping each title on one line.
    /// </summary>
    static string Esc(string s)
    {
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ").Replace("\t", " ");
    }

    /// <summary>
    /// Layouts match the Win32 RECT and POINT structures, with edge coordinates and x,y as 32-bit
    /// integers.
    /// </summary>
    struct RECT { public int Left, Top, Right, Bottom; }
    struct POINT { public int X; public int Y; }
}
