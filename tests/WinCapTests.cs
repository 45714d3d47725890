using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Runs the built WinCap.exe under mono, as a user does, on windows that each test makes with wish
// on the X server named by DISPLAY. The tests of one class run one at a time.
public class WinCapTests : IDisposable
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    // The stand-in for user32, dwmapi and winmm, built in stubs/ of this checkout.
    static readonly string Stubs = FindStubs(Dir);
    static readonly MethodInfo CuadroVacio = Assembly.LoadFrom(Path.Combine(Dir, "WinCap.exe")).GetType("WinCap")
        .GetMethod("CuadroVacio", BindingFlags.NonPublic | BindingFlags.Static);
    readonly List<Process> started = new List<Process>();
    readonly List<string> files = new List<string>();

    public void Dispose()
    {
        foreach (var p in started)
        {
            try { if (!p.HasExited) p.Kill(); p.WaitForExit(); } catch { }
        }
        foreach (var f in files) File.Delete(f);
    }

    static string FindStubs(string d)
    {
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return Path.Combine(d, "stubs");
    }

    Process Start(string program, string args)
    {
        var si = new ProcessStartInfo(program, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        si.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs;
        var p = Process.Start(si);
        started.Add(p);
        return p;
    }

    // Runs wish (or a copy of it) on a script, and waits until its windows are drawn.
    void Windows(string script, string wish = "wish")
    {
        string f = Path.GetTempFileName();
        files.Add(f);
        File.WriteAllText(f, "wm withdraw .\n" + script + "after 300 {puts ready; flush stdout}\n");
        Start(wish, f).StandardOutput.ReadLine();
    }

    // The hwnd that list gives the window of this title.
    long Hwnd(string title)
    {
        string list, stderr;
        Run("list", out list, out stderr);
        return long.Parse(Regex.Match(list, "\\{\"hwnd\":(\\d+),\"title\":\"" + title + "\"").Groups[1].Value);
    }

    // A window: its title, size, place and colour, with a black right half so that it is not empty.
    static string Window(string name, string title, string geometry, string colour)
    {
        return "toplevel " + name + " -bg " + colour + "\nwm title " + name + " {" + title + "}\nwm geometry " + name + " " + geometry
            + "\nplace [frame " + name + ".f -bg black] -relx 0.5 -relwidth 0.5 -relheight 1\n";
    }

    int Run(string args, out string stdout, out string stderr)
    {
        var p = Start("mono", Path.Combine(Dir, "WinCap.exe") + " " + args);
        stdout = p.StandardOutput.ReadToEnd();
        stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    // Reads count frames from a capture, for 15 s at the most, then closes its stdout.
    List<Bitmap> Capture(long hwnd, int maxW, int count)
    {
        var p = Start("mono", Path.Combine(Dir, "WinCap.exe") + " capture " + hwnd + " 10 " + maxW);
        var frames = new List<Bitmap>();
        var r = new BinaryReader(p.StandardOutput.BaseStream);
        using (new Timer(_ => { try { p.Kill(); } catch { } }, null, 15000, Timeout.Infinite))
        {
            try
            {
                // Under Mono, stdout begins with the UTF-8 byte order mark.
                byte[] head = r.ReadBytes(3);
                if (head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) head = new byte[0];
                while (frames.Count < count)
                {
                    head = head.Concat(r.ReadBytes(4 - head.Length)).ToArray();
                    frames.Add(new Bitmap(new MemoryStream(r.ReadBytes(BitConverter.ToInt32(head, 0)))));
                    head = new byte[0];
                }
            }
            // The stream ended early: fewer frames come back.
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException) { }
        }
        // Closing the reader's end ends the capture.
        r.Close();
        Assert.True(p.WaitForExit(5000), "the capture goes on after its reader is gone");
        return frames;
    }

    static void AssertColour(Color want, Color got)
    {
        Assert.True(Math.Abs(want.R - got.R) < 40 && Math.Abs(want.G - got.G) < 40 && Math.Abs(want.B - got.B) < 40,
            "want " + want + ", got " + got);
    }

    // Each frame is the window's client area, its colour on the left and black on the right.
    static void AssertFrames(List<Bitmap> frames, int w, int h, Color colour)
    {
        Assert.Equal(5, frames.Count);
        foreach (var f in frames)
        {
            Assert.Equal(new Size(w, h), f.Size);
            AssertColour(colour, f.GetPixel(w / 4, h / 2));
            AssertColour(Color.Black, f.GetPixel(w * 3 / 4, h / 2));
        }
    }

    [Fact]
    public void ListGivesTheWindowsWithEscapedTitles()
    {
        Windows(Window(".a", "a \"q\" \\ b", "300x200+10+10", "red") + Window(".b", "Canción", "200x100+400+10", "blue"));
        string list, noArgument, stderr;
        Assert.Equal(0, Run("list", out list, out stderr));
        Assert.Matches("^\\[.*\\{\"hwnd\":\\d+,\"title\":\"a \\\\\"q\\\\\" \\\\\\\\ b\",\"w\":300,\"h\":200\\}.*\\]\n$", list);
        Assert.Matches("\\{\"hwnd\":\\d+,\"title\":\"Canción\",\"w\":200,\"h\":100\\}", list);
        Assert.Equal(0, Run("", out noArgument, out stderr));
        Assert.Equal(list, noArgument);
    }

    [Fact]
    public void BadArgumentsExitWithTheirCodes()
    {
        string stdout, stderr;
        Assert.Equal(2, Run("show", out stdout, out stderr));
        Assert.Contains("modo no reconocido: show", stderr);
        Assert.Equal(1, Run("capture", out stdout, out stderr));
        Assert.Contains("IndexOutOfRangeException", stderr);
        Assert.Equal(1, Run("capture 12ab", out stdout, out stderr));
        Assert.Contains("FormatException", stderr);
    }

    [Fact]
    public void CaptureStreamsTheUncoveredWindow()
    {
        Windows(Window(".a", "plain", "300x200+10+250", "red"));
        AssertFrames(Capture(Hwnd("plain"), 0, 5), 300, 200, Color.Red);
    }

    [Fact]
    public void CaptureScalesDownToMaxWidthKeepingTheAspect()
    {
        Windows(Window(".a", "wide", "300x200+10+500", "red"));
        AssertFrames(Capture(Hwnd("wide"), 150, 5), 150, 100, Color.Red);
    }

    [Fact]
    public void CaptureOfACoveredWindowShowsItsOwnPixels()
    {
        Windows(Window(".a", "under", "300x200+400+250", "red") + "update\n"
            + Window(".b", "cover", "400x300+350+200", "blue"));
        AssertFrames(Capture(Hwnd("under"), 0, 5), 300, 200, Color.Red);
        // Covered all but the black line through its centre: the screen copy is empty, so each
        // frame is the full render, sent and then resent.
        Windows(Window(".c", "holed", "300x200+10+10", "red") + "update\n"
            + "toplevel .l -bg black\nwm geometry .l 150x200+10+10\ntoplevel .r -bg black\nwm geometry .r 149x200+161+10\n");
        AssertFrames(Capture(Hwnd("holed"), 0, 5), 300, 200, Color.Red);
    }

    [Fact]
    public void EmptyWindowOfAMirroringAppSwapsToItsMainWindow()
    {
        // A copy of wish whose process name holds a listed mirroring app's name.
        string wish = Path.Combine(Path.GetTempPath(), "scrcpy" + Guid.NewGuid().ToString("N"));
        File.Copy("/usr/bin/wish", wish);
        files.Add(wish);
        Windows("toplevel .a -bg white\nwm title .a phone\nwm geometry .a 200x150+750+10\n"
            + Window(".b", "Phone Main", "200x150+750+250", "green"), wish);
        var stderr = new StringBuilder();
        var p = Start("mono", Path.Combine(Dir, "WinCap.exe") + " capture " + Hwnd("phone"));
        p.ErrorDataReceived += (s, e) => { lock (stderr) stderr.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        for (int i = 0; i < 100 && !stderr.ToString().Contains("[wincap]"); i++) Thread.Sleep(100);
        Assert.Contains("[wincap] hwnd=" + Hwnd("Phone Main") + " ", stderr.ToString());
    }

    static bool Empty(Color left, Color right)
    {
        using (var bmp = new Bitmap(32, 32))
        {
            using (var g = Graphics.FromImage(bmp))
            using (var l = new SolidBrush(left))
            using (var r = new SolidBrush(right))
            {
                g.FillRectangle(l, 0, 0, 16, 32);
                g.FillRectangle(r, 16, 0, 16, 32);
            }
            return (bool)CuadroVacio.Invoke(null, new object[] { bmp });
        }
    }

    [Fact]
    public void TransparentUniformAndNearWhiteFramesAreEmpty()
    {
        Assert.True(Empty(Color.Transparent, Color.Transparent));
        Assert.True(Empty(Color.FromArgb(90, 140, 200), Color.FromArgb(90, 140, 200)));
        Assert.True(Empty(Color.White, Color.FromArgb(242, 242, 242)));
    }

    [Fact]
    public void FramesWithContentAreNotEmpty()
    {
        // Pale cyan has a luminance of 238, under the near-white bound of 240.
        Assert.False(Empty(Color.White, Color.FromArgb(200, 255, 255)));
        Assert.False(Empty(Color.Black, Color.White));
    }
}
