using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs the built BrasaFen.exe under Mono in a folder of its own, as a user runs it: the test
    /// answers its prompts and reads what it printed.
    /// </summary>
    public sealed class ConsoleRun : IDisposable
    {
        public readonly string Folder;
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public ConsoleRun(params string[] args)
        {
            Folder = Path.Combine(Path.GetTempPath(), "brasafen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrasaFen.exe");
            var arguments = new StringBuilder("\"" + exe + "\"");
            foreach (var arg in args)
                arguments.Append(" \"" + arg + "\"");
            _process = Process.Start(new ProcessStartInfo("mono", arguments.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            });
            _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>Waits until the program has printed the text, at most two minutes.</summary>
        public void WaitFor(string text)
        {
            var deadline = DateTime.Now.AddMinutes(2);
            while (!Output.Contains(text))
            {
                if (DateTime.Now > deadline || _process.HasExited && !Output.Contains(text))
                    throw new TimeoutException("Not printed: " + text + "\n" + Output);
                Thread.Sleep(100);
            }
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
        }

        /// <summary>Answers "Press any key to exit." and returns all that was printed.</summary>
        public string Finish()
        {
            WaitFor("Press any key to exit.");
            return WaitForExit();
        }

        public string WaitForExit()
        {
            _process.StandardInput.Close();
            _process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            Directory.Delete(Folder, true);
        }
    }
}
