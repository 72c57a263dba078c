using System.Diagnostics;
using System.Text;

namespace XenoBreach.Tests;

/// <summary>
/// A fresh stand-in game (stubs/Host) in its own process and temporary folder, played through its typed
/// commands the way a player types them. Frames run only inside a command, so each step is exact.
/// </summary>
public sealed class Play : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "xb-" + Guid.NewGuid().ToString("N")[..8]);
    public string Config => Path.Combine(Dir, "BepInEx", "config");
    private readonly Process _p;
    private readonly StringBuilder _all = new();
    private int _seq, _mark;

    /// <param name="config">lines for com.zenrobex.xenobreach.cfg, written before the game starts</param>
    /// <param name="files">other files under the config folder, by name</param>
    public Play(string config = null, params (string name, string text)[] files)
    {
        Directory.CreateDirectory(Config);
        if (config != null) File.WriteAllText(Path.Combine(Config, "com.zenrobex.xenobreach.cfg"), config);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(Config, name), text);
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\"")
        {
            WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        _p = Process.Start(psi);
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_all) { _all.AppendLine(e.Data); Monitor.PulseAll(_all); } };
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_all) _all.AppendLine("stderr: " + e.Data); };
        _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
        Do();
    }

    /// <summary>Everything printed so far.</summary>
    public string All { get { lock (_all) return _all.ToString(); } }

    /// <summary>Types the commands and returns what they printed (log lines included).</summary>
    public string Do(params string[] commands)
    {
        var sync = $"> # sync {++_seq}";
        foreach (var c in commands) _p.StandardInput.WriteLine(c);
        _p.StandardInput.WriteLine(sync[2..]);
        var end = DateTime.UtcNow.AddSeconds(120);
        lock (_all)
        {
            int at;
            while ((at = _all.ToString().IndexOf(sync, _mark, StringComparison.Ordinal)) < 0)
            {
                if (_p.HasExited || DateTime.UtcNow > end) throw new Exception("the game stopped answering:\n" + _all);
                Monitor.Wait(_all, 200);
            }
            var s = _all.ToString(_mark, at - _mark);
            _mark = at + sync.Length;
            return s;
        }
    }

    public void Dispose()
    {
        try { _p.StandardInput.WriteLine("quit"); if (!_p.WaitForExit(5000)) _p.Kill(true); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}
