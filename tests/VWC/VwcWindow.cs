/*
 * Sets up a test fixture with three simulated sensors on separate channels of one radio, then runs
 * the VirtualWorldCycle form on its own STA thread with settings read from a temporary file. The
 * constructor returns only after the form has been shown. The helpers run script in the form's
 * browser, read element text, load pages and wait for the address to change, and run reads on the
 * UI thread. Dispose closes the form first, then turns the sensors off and disposes Air.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using MelmeTec.Profiles.BikePower;
using MelmeTec.Profiles.FitnessEquipment;
using MelmeTec.Profiles.HeartRate;
using VWC;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The VWC window as Program starts it, on its own UI thread, with the rider's sensors on a
    /// second radio: a heart rate strap, a power meter and the trainer.
    /// </summary>
    public sealed class VwcWindow : IDisposable
    {
        public readonly Air Air = new Air();
        public readonly HeartRateSensor Heart;
        public readonly BikePowerOnlySensor Power;
        public readonly TrainerControlDevice Trainer;
        public readonly VirtualWorldCycle Form;
        private readonly Thread ui;

        public VwcWindow()
        {
            // Channels 0, 1 and 2 keep the sensors apart on the shared radio and network.
            Heart = new HeartRateSensor(Air.SensorRadio.getChannel(0), Air.Network) { HeartRate = 72 };
            Power = new BikePowerOnlySensor(Air.SensorRadio.getChannel(1), Air.Network) { InstantaneousPower = 200, Cadence = 90 };
            Trainer = new TrainerControlDevice(Air.SensorRadio.getChannel(2), Air.Network);
            Heart.TurnOn();
            Power.TurnOn();
            Trainer.TurnOn();

            // The file is written before the thread starts, so the form can read it right after it
            // is created.
            string settings = Path.GetTempFileName();
            File.WriteAllText(settings, "<settings><Username>rider@example.org</Username><Password>secret</Password></settings>");
            VirtualWorldCycle form = null;
            ManualResetEventSlim shown = new ManualResetEventSlim();
            // The form is created inside this thread because WinForms controls belong to the
            // thread that creates them, and Application.Run runs that thread's message loop.
            ui = new Thread(() =>
            {
                form = new VirtualWorldCycle(Url("login.html"));
                form.GetSettings().readSettings(settings);
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            // The apartment state has to be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Form is assigned only after Shown fires, so the form variable captured by the thread
            // is already set.
            Assert.True(shown.Wait(20000));
            Form = form;
        }

        /// <summary>The address of a page of the game site's stand-in.</summary>
        public static string Url(string page, [CallerFilePath] string source = "")
        {
            // The path is resolved from the caller's source directory, two levels up and then into
            // stubs/server.
            return new Uri(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "..", "stubs", "server", page))).AbsoluteUri;
        }

        public object Eval(string script)
        {
            return Form.GetBrowser().EvaluateScriptAsync(script).Result.Result;
        }

        public string Text(string id)
        {
            return Eval("document.getElementById('" + id + "').textContent") as string;
        }

        public void Open(string page)
        {
            Form.GetBrowser().Load(Url(page));
            // Load returns before navigation ends, so this polls until the page's address equals
            // the requested URL.
            Assert.True(Air.WaitFor(() => (Eval("document.location.href") as string) == Url(page)));
        }

        public T OnUi<T>(Func<T> read)
        {
            // Invoke blocks until read has run on the UI thread.
            return (T)Form.Invoke(read);
        }

        /// <summary>Opens the ride page and starts the ride once a sample with a position is in.</summary>
        public void StartRide()
        {
            Open("game.php");
            Eval("SiteIsRunning = true");
            // The altitude element shows "-" until a sample with a position arrives.
            Assert.True(Air.WaitFor(() => Text("altitude") != "-"));
        }

        public void Dispose()
        {
            // Closing on the UI thread ends Application.Run, which lets Join return.
            Form.Invoke((Action)Form.Close);
            ui.Join(5000);
            Heart.TurnOff();
            Power.TurnOff();
            Trainer.TurnOff();
            Air.Dispose();
        }
    }
}
