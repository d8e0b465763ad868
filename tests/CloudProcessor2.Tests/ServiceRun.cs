using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CloudProcessor2.Tests
{
    // A copy of the built service, with some settings changed in its config, run as ./run.sh start runs it:
    // under mono-service --no-daemon, with its event log in a folder of its own.
    sealed class ServiceRun
    {
        public static readonly string Built = AppDomain.CurrentDomain.BaseDirectory.Replace(
            Path.Combine("tests", "CloudProcessor2.Tests"), Path.Combine("src", "CloudProcessor2"));

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringBuilder _output = new StringBuilder();
        private Process _service;

        // settings: key, value, key, value...; a null value removes the setting
        public ServiceRun(params string[] settings)
        {
            foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(_folder, file.Substring(Built.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            var config = ConfigurationManager.OpenExeConfiguration(Path.Combine(_folder, "CloudProcessor2.exe"));
            for (int i = 0; i < settings.Length; i += 2)
            {
                if (settings[i + 1] == null) config.AppSettings.Settings.Remove(settings[i]);
                else config.AppSettings.Settings[settings[i]].Value = settings[i + 1];
            }
            config.Save();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        // The text of every event log entry so far.
        public string EventLog
        {
            get
            {
                string log = Path.Combine(_folder, "eventlog");
                return Directory.Exists(log)
                    ? string.Concat(Directory.GetFiles(log, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText))
                    : "";
            }
        }

        public void Start()
        {
            var startInfo = new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock CloudProcessor2.exe")
            {
                WorkingDirectory = _folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(_folder, "eventlog");
            _service = Process.Start(startInfo);
            _service.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _service.BeginOutputReadLine();
        }

        public void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    Stop();
                    throw new TimeoutException("Output:\n" + Output + "\nEvent log:\n" + EventLog);
                }
                Thread.Sleep(200);
            }
        }

        // Stops the service as the service host does on SIGTERM (OnStop), and waits for it to end.
        public void Stop()
        {
            Process.Start("kill", "-TERM " + _service.Id).WaitForExit();
            _service.WaitForExit();
        }
    }
}
