using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace PBFingerBridge.Tests
{
    // The built program started with mono as the desktop application starts it, over a stand-in
    // folder of its own and a registry of its own.
    public sealed class Bridge : IDisposable
    {
        static readonly string Root = FindRoot();
#if DEBUG
        static readonly string Exe = Path.Combine(Root, "bin", "Debug", "net48", "PBFingerBridge.exe");
#else
        static readonly string Exe = Path.Combine(Root, "bin", "Release", "net48", "PBFingerBridge.exe");
#endif
        public readonly string Dir = Directory.CreateTempSubdirectory("winbio-").FullName;
        BlockingCollection<string> _lines;
        Process _process;

        public Bridge(params string[] units)
        {
            File.WriteAllLines(Path.Combine(Dir, "units"), units);
            Run(Start("bash", Path.Combine(Root, "stubs", "install-driver")));
        }

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PBFingerBridge.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        Process Start(string file, string args)
        {
            var info = new ProcessStartInfo(file, args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.Environment["WINBIO_STUB_DIR"] = Dir;
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            return Process.Start(info);
        }

        static (int, string) Run(Process p)
        {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(30000), "timed out");
            return (p.ExitCode, output);
        }

        public (int ExitCode, string Output) Setup() => Run(Start("mono", "\"" + Exe + "\" --setup"));

        // Starts the program; its first event is the status it prints before reading commands.
        public JsonElement Open()
        {
            _process = Start("mono", "\"" + Exe + "\"");
            // Lines of its own, as Mono may still report an aborted worker after an earlier quit.
            var lines = _lines = new BlockingCollection<string>();
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            return Expect("status");
        }

        public void Send(string command) => _process.StandardInput.WriteLine(command);

        // Sends a command once the worker before it has let go; a worker reports its last event just
        // before it does.
        public JsonElement Ask(string command, string expected)
        {
            for (int i = 0; ; i++)
            {
                Send(command);
                var e = Next();
                if (Event(e) != "busy" || i == 20) { Assert.Equal(expected, Event(e)); return e; }
                System.Threading.Thread.Sleep(50);
            }
        }

        public JsonElement Expect(string expected)
        {
            var e = Next();
            Assert.Equal(expected, Event(e));
            return e;
        }

        JsonElement Next()
        {
            Assert.True(_lines.TryTake(out var line, 20000), "no event within 20 s");
            return JsonDocument.Parse(line).RootElement;
        }

        static string Event(JsonElement e) => e.GetProperty("event").GetString();

        public void Touch(params string[] fingers)
        {
            using (var sensor = new FileStream(Path.Combine(Dir, "sensor"), FileMode.Open, FileAccess.Write))
                sensor.Write(Encoding.ASCII.GetBytes(string.Concat(fingers.Select(f => f + "\n"))));
        }

        // Enrolls a finger with four good touches and returns its enrollDone event.
        public JsonElement Enroll(string command, string finger)
        {
            Touch(finger, finger, finger, finger);
            Ask(command, "enrollProgress");
            for (int i = 2; i <= 4; i++) Expect("enrollProgress");
            return Expect("enrollDone");
        }

        public void Quit()
        {
            // Waits for the worker to let go first: Mono's shutdown can hang on a focus window that
            // is still closing.
            Ask("delete -", "deleteDone");
            Send("quit");
            Assert.True(_process.WaitForExit(10000), "still running after quit");
            Assert.Equal(0, _process.ExitCode);
        }

        // A value as Mono keeps it: a key is a folder of lower-case name holding values.xml.
        public string Registry(string key, string name)
        {
            var path = Path.Combine(Dir, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            return XDocument.Load(path).Root.Elements("value").Single(v => (string)v.Attribute("name") == name).Value;
        }

        public void Dispose()
        {
            if (_process != null && !_process.HasExited) _process.Kill();
            Directory.Delete(Dir, true);
        }
    }
}
