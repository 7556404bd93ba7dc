/*
 * Helpers for the tests. Wait polls conditions, reads private fields by reflection, and writes and
 * reads the file queues that carry inter-app messages. Sd runs the main form in this process, and
 * SdProcess runs the built program as a separate process. Queue files are named by zero-padded UTC
 * ticks and read in ordinal name order, so messages keep the order they were sent in. Sd changes
 * statics that the whole run shares: the settings table, a registry key, the Overrides folder, the
 * queue folders and the log appender. The assembly attribute therefore turns off parallel tests,
 * and each Sd clears these on creation and restores them on Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Evrevex.InterApp;
using log4net.Appender;
using Microsoft.Win32;
using StatusDisplay;
using TM1.Packet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StatusDisplay.Tests
{
    public static class Wait
    {
        /// <summary>
        /// Checks the condition before the first sleep, so it runs at least once even with a zero
        /// timeout, and then rechecks every 50 ms. It returns false on timeout instead of throwing,
        /// which is why callers wrap it in Assert.True. The default 5000 ms allows about 100
        /// checks.
        /// </summary>
        public static bool For(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Accepts either an instance or a Type, the latter for static fields. It walks up the base
        /// types because GetField does not return private fields that a base class declares, and it
        /// throws MissingFieldException when no type in the chain has the field.
        /// </summary>
        public static object Field(object target, string name)
        {
            var type = target as Type ?? target.GetType();
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                    return field.GetValue(target is Type ? null : target);
            }
            throw new MissingFieldException(name);
        }

        public static void Drop(string queueFolder, string message)
        {
            Directory.CreateDirectory(queueFolder);
            // D20 pads the tick count to 20 digits, so ordinal order of the names matches numeric
            // order.
            File.WriteAllText(Path.Combine(queueFolder, DateTime.UtcNow.Ticks.ToString("D20")), message);
            Thread.Sleep(2); // next name sorts after this one
        }

        /// <summary>
        /// A missing folder gives an empty array. Files are not deleted on read, so Sent returns
        /// every message since the queue was last cleared.
        /// </summary>
        public static string[] Read(string queueFolder)
        {
            return Directory.Exists(queueFolder) ? Directory.GetFiles(queueFolder).OrderBy(f => f, StringComparer.Ordinal).Select(File.ReadAllText).ToArray() : new string[0];
        }
    }

    /// <summary>
    /// The program's main form, running in this process on its own UI thread, with some settings,
    /// device registry values and overrides of a test's own. Dispose leaves the statics for the next.
    /// </summary>
    public sealed class Sd : IDisposable
    {
        public static readonly MemoryAppender Log = new MemoryAppender();
        public static readonly string Temp = Path.GetTempPath();
        private static readonly string Overrides = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Overrides");
        private const string DeviceKey = @"Hardware\Device";
        private readonly Hashtable _savedSettings;
        private readonly Thread _ui;

        static Sd()
        {
            // Runs once per test run, so every Sd shares this one MemoryAppender, and the exe name
            // is set before any form is built.
            log4net.Config.BasicConfigurator.Configure(Log);
            TM1.Configuration.Application.ExeName = SharedConfiguration.Constants.AppExeNameSd;
        }

        public frmMain Form { get; private set; }

        public Sd(object settings = null, string device = null, string overrides = null, params string[] args)
        {
            // The settings table is cloned first, so Dispose can put back exactly what was there.
            // Each property of the anonymous object becomes a string setting, and each value must
            // be non-null for ToString.
            var table = TM1.Configuration.Application.GetApplication().CustomizedSettings;
            _savedSettings = (Hashtable)table.Clone();
            foreach (var p in (settings ?? new object()).GetType().GetProperties())
                table[p.Name] = p.GetValue(settings).ToString();
            // device holds space-separated name=value pairs, each of which needs an "=". For
            // example, "PowerControl=PIC24F" writes PowerControl = "PIC24F" under Hardware\Device.
            using (var key = Registry.LocalMachine.CreateSubKey(DeviceKey))
                foreach (var value in (device ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    key.SetValue(value.Split('=')[0], value.Split('=')[1]);
            Directory.CreateDirectory(Overrides);
            // Each override is an empty file whose name is the override; only its existence is
            // used.
            foreach (var name in (overrides ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                File.WriteAllText(Path.Combine(Overrides, name), "");
            // Leftover messages from an earlier test are deleted, so this form reads only new
            // messages and Sent shows only its own replies.
            foreach (var queue in new[] { "TM1ToSD", "SDToTM1", "SMARTCARDQUEUEOPERATIONS" })
                foreach (var file in Directory.Exists(Path.Combine(Temp, queue)) ? Directory.GetFiles(Path.Combine(Temp, queue)) : new string[0])
                    File.Delete(file);
            Log.Clear();
            var shown = new ManualResetEvent(false);
            // WinForms needs an STA thread with its own message loop. The thread is a background
            // thread so that a form left open cannot keep the test process alive. The constructor
            // blocks until the form's Shown event, so Form is set by then, and after 20 s it fails
            // the test instead.
            _ui = new Thread(() =>
            {
                Form = new frmMain(args);
                Form.Shown += (s, e) => shown.Set();
                System.Windows.Forms.Application.Run(Form);
            }) { IsBackground = true };
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            Assert.True(shown.WaitOne(20000), "the form did not show");
        }

        public T Get<T>(string field)
        {
            return (T)Wait.Field(Form, field);
        }

        public void Send(string message)
        {
            Wait.Drop(Path.Combine(Temp, "TM1ToSD"), message);
        }

        public string[] Sent()
        {
            return Wait.Read(Path.Combine(Temp, "SDToTM1"));
        }

        /// <summary>
        /// Static, because it reads the shared appender. That appender is cleared only when an Sd
        /// is built, so it covers events since the current one was created.
        /// </summary>
        public static bool Logged(string text)
        {
            return Log.GetEvents().Any(e => (e.RenderedMessage + e.ExceptionObject).Contains(text));
        }

        public void Click(string control)
        {
            var target = Get<Control>(control);
            // OnClick is protected, so it is reached by reflection and raises the Click handlers
            // as a touch would. Invoke runs it on the UI thread and waits for it to finish.
            Form.Invoke((Action)(() => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { EventArgs.Empty })));
        }

        /// <summary>
        /// Builds a delegate for the form's private method. Delegates with the same target and
        /// method are equal, so -= with this one removes the subscription the form made itself.
        /// </summary>
        private Delegate Handler(Type type, string method)
        {
            return Delegate.CreateDelegate(type, Form, typeof(frmMain).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic));
        }

        public void Dispose()
        {
            // The reader is static, so the form must leave its event before closing; otherwise
            // later tests' messages would reach a closed form.
            InterAppCommsHelper.FromTm1Reader.MessageReceived -= (InterAppMessageHandler)Handler(typeof(InterAppMessageHandler), "CommsMessageReceivedFromTm1");
            // Removes the form's own closing handler, so Close below runs without it.
            Form.Closing -= (System.ComponentModel.CancelEventHandler)Handler(typeof(System.ComponentModel.CancelEventHandler), "Form_Closing");
            typeof(frmMain).GetMethod("DisposeModemFallbackTimer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, null);
            // Waits up to the default 5 s for the form's handle and GPS provider before the GPS
            // indicator and provider are stopped.
            Wait.For(() => Form.IsHandleCreated && Get<GpsSignalStrengthProvider>("_gpsSignalStrengthProvider") != null);
            Get<TM1.Screens.Shared.ucComponent>("ucGps").Running = false;
            Get<GpsSignalStrengthProvider>("_gpsSignalStrengthProvider").ShutDown(null);
            if (Get<bool>("_smartCardEnabled"))
            {
                SmartCard.GetService().DeInit();
                // Clears the smart card singleton by reflection, so the next test's form builds a
                // new one after DeInit.
                typeof(SmartCard).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            }
            // Close has to run on the UI thread. Closing ends Application.Run, and the join then
            // waits up to 5 s for the thread.
            Form.Invoke((Action)Form.Close);
            _ui.Join(5000);
            var table = TM1.Configuration.Application.GetApplication().CustomizedSettings;
            table.Clear();
            foreach (DictionaryEntry entry in _savedSettings)
                table[entry.Key] = entry.Value;
            // The false argument means an absent key does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(DeviceKey, false);
            Directory.Delete(Overrides, true);
        }
    }

    /// <summary>
    /// The built program started as a process of its own: its own copy of the program's folder,
    /// temp folder (queues) and registry, and settings of a test's own.
    /// </summary>
    public sealed class SdProcess : IDisposable
    {
        /// <summary>
        /// Each instance gets a folder of its own under the system temp path, holding app, tmp and
        /// registry, and Dispose deletes it all.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sd-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _started = new List<Process>();

        public string App { get { return Path.Combine(Root, "app"); } }
        public string Temp { get { return Path.Combine(Root, "tmp"); } }

        public SdProcess(object settings = null)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(App, "TestData"));
            Directory.CreateDirectory(Temp);
            // Contains also matches StatusDisplay.exe.config, which is why the config file loaded
            // below is present in the copy.
            foreach (var file in Directory.GetFiles(bin).Where(f => f.EndsWith(".dll") || f.Contains("StatusDisplay.exe") || f.EndsWith(".xml")))
                File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
            foreach (var file in Directory.GetFiles(Path.Combine(bin, "TestData")))
                File.Copy(file, Path.Combine(App, "TestData", Path.GetFileName(file)));
            var configFile = Path.Combine(App, "StatusDisplay.exe.config");
            var config = XDocument.Load(configFile);
            foreach (var p in (settings ?? new object()).GetType().GetProperties())
                config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == p.Name).SetAttributeValue("value", p.GetValue(settings).ToString());
            config.Save(configFile);
        }

        /// <summary>
        /// Writes a string value in the program's registry (Mono's store, one folder a key).
        /// </summary>
        public void SetRegistry(string key, string name, string value)
        {
            // The key path is lower-cased and its backslashes become folders. For example,
            // Hardware\Modem maps to registry/LocalMachine/hardware/modem/values.xml. The values
            // take effect only if written before Start.
            var folder = Path.Combine(Root, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "values.xml");
            var values = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            // Each call appends another value element, so writing the same name twice leaves two
            // elements instead of replacing the first.
            values.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            values.Save(file);
        }

        public Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "StatusDisplay.exe " + string.Join(" ", args)) { WorkingDirectory = App, UseShellExecute = false };
            // TMPDIR moves the program's temp path to Temp, so its queues are the folders Send and
            // Sent use. MONO_REGISTRY_PATH points Mono's registry at the folder SetRegistry
            // writes. The args are joined by spaces without quoting.
            info.EnvironmentVariables["TMPDIR"] = Temp;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            var process = Process.Start(info);
            _started.Add(process);
            return process;
        }

        public void Send(string message)
        {
            Wait.Drop(Path.Combine(Temp, "TM1ToSD"), message);
        }

        public string[] Sent()
        {
            return Wait.Read(Path.Combine(Temp, "SDToTM1"));
        }

        public string Log
        {
            get
            {
                var file = Path.Combine(App, "StatusDisplay.log");
                if (!File.Exists(file))
                    return "";
                // FileShare.ReadWrite and Delete let the file be read while the program still
                // writes it or renames it when cycling the log.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns the text after "key=" on the first line of the program's key-value file that
        /// starts with it, or null if the file or the key is missing. For example, the line
        /// ConnectionStatus=Connected gives "Connected".
        /// </summary>
        public string Stored(string key)
        {
            var file = Path.Combine(App, "StatusDisplay.kvs");
            var line = File.Exists(file) ? File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith(key + "=")) : null;
            return line == null ? null : line.Substring(key.Length + 1);
        }

        public void Dispose()
        {
            // Kills only the processes still running, then waits up to 5 s for each before the
            // whole folder is deleted.
            foreach (var process in _started.Where(p => !p.HasExited))
                process.Kill();
            foreach (var process in _started)
                process.WaitForExit(5000);
            Directory.Delete(Root, true);
        }
    }
}
