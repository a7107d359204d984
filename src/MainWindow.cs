/*
 * Builds the launcher window entirely in code: a Scene3D background over the artwork, then a
 * half-transparent panel at the bottom with label rows for the account, client jobs, launcher
 * settings and game settings, followed by a progress bar and a status line. One Core holds two
 * things: the settings that fill the controls at start and that the Save buttons write back, and
 * the session that LogIn sets and Play uses. Every button reaches its action through Run, which
 * turns any exception into a status message and an error-log entry. Update, Repair, Reinstall and
 * Check files also pass through ClientJob, which disables those four buttons until the job ends.
 * Once the window is loaded, Start restores a remembered login and begins the self-update, and the
 * game options are read into the size boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Meltalor
{
    /// <summary>
    /// The launcher's window, built in code: the Scene3D background over the artwork, with the
    /// login, client, play and option controls on top, all driven through one Core.
    /// </summary>
    public sealed class MainWindow : Window
    {
        private readonly Core core = new Core();
        private readonly Scene3D scene;
        private readonly TextBox user = new TextBox { Width = 140 }, clientPath = new TextBox { Width = 300 };
        private readonly TextBox width = new TextBox { Width = 60 }, height = new TextBox { Width = 60 };
        private readonly PasswordBox password = new PasswordBox { Width = 140 };
        private readonly CheckBox remember = new CheckBox { Content = "Remember", Foreground = Brushes.White };
        private readonly CheckBox motion = new CheckBox { Content = "Motion", Foreground = Brushes.White };
        private readonly ComboBox language = new ComboBox { ItemsSource = "cz en de pl ae br dk es fr gr hu it nl pt ro ru tr".Split(' ') };
        private readonly ComboBox channel = new ComboBox { ItemsSource = new[] { 1, 2, 3, 4 } };
        private readonly ProgressBar progress = new ProgressBar { Height = 12, Maximum = 100 };
        private readonly TextBlock status = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// These are the four buttons that ClientJob switches off together. Pause is not listed, so
        /// it stays usable while an update runs.
        /// </summary>
        private readonly List<Button> clientJobs = new List<Button>();
        /// <summary>
        /// Handed to Core's long-running calls. Each Progress was created on the UI thread, so
        /// reports made from any thread update the status text and the bar there.
        /// </summary>
        private readonly IProgress<string> statusProgress;
        private readonly IProgress<double> percentProgress;

        /// <summary>
        /// WPF needs its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Core.CleanOldLauncher();
            // The window is built once the application runs, so its Progress objects capture the
            // dispatcher's context and report on the UI thread.
            var application = new Application();
            application.Startup += (sender, e) => new MainWindow().Show();
            application.Run();
        }

        public MainWindow()
        {
            Title = "Launcher"; Width = 1278; Height = 620; ResizeMode = ResizeMode.CanMinimize;
            statusProgress = new Progress<string>(text => status.Text = text);
            percentProgress = new Progress<double>(value => progress.Value = value);
            var grid = new Grid();
            Content = grid;
            // The artwork is loaded from beside the executable; Scene3D puts its layers beneath
            // the controls added below.
            scene = new Scene3D(this, grid, new BitmapImage(new Uri(Path.Combine(core.BasePath, "artwork.png"))));
            scene.SetEnabled(core.Settings.Motion);
            // Alpha 160 of 255 makes the panel about 63% opaque black, so the artwork still shows
            // behind the controls.
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)) };
            grid.Children.Add(panel);

            var login = Row(panel, "Account", user, password, remember);
            Add(login, "Log in", LogIn);
            // Calls Forget and removes the stored login; the user and password boxes keep their
            // text.
            Add(login, "Log out", () => { core.Forget(); core.ForgetRememberedLogin(); status.Text = "Logged out"; });

            var client = Row(panel, "Client");
            clientJobs.Add(Add(client, "Update", () => Update(false, false)));
            clientJobs.Add(Add(client, "Repair", () => Update(true, false)));
            clientJobs.Add(Add(client, "Reinstall", () => Update(true, true)));
            clientJobs.Add(Add(client, "Check files", () => ClientJob(async () =>
            {
                status.Text = Summary(await core.Check(statusProgress));
            })));
            // Declared before it is assigned so the click lambda can capture the button and
            // relabel it. Add returns before any click can fire, so pause is never null inside the
            // handler.
            Button pause = null;
            // Flipping Core.Paused does not go through ClientJob, so it works while an update is
            // running. The service tests show that a paused update does not finish until the flag
            // is cleared.
            pause = Add(client, "Pause", () => { core.Paused = !core.Paused; pause.Content = core.Paused ? "Resume" : "Pause"; });
            Add(client, "Play", Play);
            Add(client, "Website", () => { System.Diagnostics.Process.Start(core.Settings.WebsitePath); });

            language.SelectedItem = core.Settings.Language;
            channel.SelectedItem = core.Settings.Channel;
            // IsChecked is set before the Checked and Unchecked handlers below are attached, so
            // this assignment does not repeat the SetEnabled call made from the same setting.
            motion.IsChecked = core.Settings.Motion;
            clientPath.Text = core.Settings.ClientPath;
            // From here on the scene follows the box at once, but Settings.Motion changes only
            // when the Launcher row's Save runs.
            motion.Checked += (sender, e) => scene.SetEnabled(true);
            motion.Unchecked += (sender, e) => scene.SetEnabled(false);
            Add(Row(panel, "Launcher", language, channel, motion, clientPath), "Save", () =>
            {
                core.Settings.Language = (string)language.SelectedItem;
                // Unboxing needs a selected channel: with none selected the cast throws before
                // Save is reached, and Run shows the message.
                core.Settings.Channel = (int)channel.SelectedItem;
                // IsChecked is a nullable bool, so an indeterminate box is saved as false.
                core.Settings.Motion = motion.IsChecked == true;
                core.Settings.ClientPath = clientPath.Text;
                core.Save();
                status.Text = "Saved";
            });
            Add(Row(panel, "Game", width, height), "Save", () =>
            {
                // The box text is passed on unchecked here. Core refuses values it does not accept
                // (the tests expect "80a" to fail with invalid_setting), and the exception then
                // skips "Saved" and reaches Run.
                core.WriteGameSettings(new Dictionary<string, string> { { "WIDTH", width.Text }, { "HEIGHT", height.Text } });
                status.Text = "Saved";
            });
            panel.Children.Add(progress);
            panel.Children.Add(status);
            // Run(Start) runs synchronously up to Start's first await, so the remembered login is
            // filled in before ReadGameOptions runs. The self-update then continues alongside, and
            // a failure in either job only shows on the status line.
            Loaded += (sender, e) => { Run(Start); Run(Done(ReadGameOptions)); };
        }

        private async Task Start()
        {
            string rememberedUser;
            System.Security.SecureString rememberedPassword;
            // PasswordBox.Password takes only a plain string, so the remembered SecureString goes
            // through Core.Plain before it is shown as masked text.
            if (core.LoadRememberedLogin(out rememberedUser, out rememberedPassword))
            {
                user.Text = rememberedUser;
                password.Password = Core.Plain(rememberedPassword);
                remember.IsChecked = true;
            }
            // True means the new launcher has been started, so this one closes.
            if (await core.SelfUpdate(statusProgress)) Application.Current.Shutdown();
        }

        private void ReadGameOptions()
        {
            string value;
            var options = core.ReadGameSettings();
            if (options.TryGetValue("WIDTH", out value)) width.Text = value;
            if (options.TryGetValue("HEIGHT", out value)) height.Text = value;
        }

        private async Task LogIn()
        {
            // A rejected login throws out of Api, so none of the session fields below change and
            // Run shows the error.
            var reply = await core.Api("/api/login", new Dictionary<string, string> { { "user", user.Text }, { "password", password.Password } });
            core.Token = Convert.ToString(reply["token"]);
            core.User = user.Text;
            core.GamePassword = password.SecurePassword;
            // Unticking Remember and logging in again removes a login stored earlier.
            if (remember.IsChecked == true) core.RememberLogin(core.User, core.GamePassword);
            else core.ForgetRememberedLogin();
            status.Text = "Logged in as " + core.User;
        }

        /// <summary>
        /// The buttons map as Update (false, false), Repair (true, false) and Reinstall (true,
        /// true). The service tests show that full hashes every file instead of trusting cached
        /// hashes, and that reinstall refetches every file not marked keep.
        /// </summary>
        private Task Update(bool full, bool reinstall)
        {
            return ClientJob(async () =>
            {
                var result = await core.Update(statusProgress, percentProgress, full, reinstall);
                status.Text = "Client " + core.ClientVersion + ": " + Summary(result);
            });
        }

        private async Task Play()
        {
            // The message only informs: Launch goes ahead either way, and if it succeeds the
            // message stays on the status line.
            if (!Core.HasGameHook(core.Settings.ClientPath)) status.Text = "This client takes no login from the launcher: log in inside the game.";
            await core.Launch();
        }

        /// <summary>
        /// For three checked files with one missing and one changed, this gives "checked 3, missing
        /// 1, changed 1".
        /// </summary>
        private static string Summary(CheckResult result)
        {
            return "checked " + result.Checked + ", missing " + result.Missing.Count + ", changed " + result.Changed.Count;
        }

        /// <summary>Runs one client job with the other client jobs disabled, so no two run at once.</summary>
        private async Task ClientJob(Func<Task> job)
        {
            foreach (var button in clientJobs) button.IsEnabled = false;
            // The finally re-enables the buttons even when the job throws, and the exception still
            // travels on to Run.
            try { await job(); }
            finally { foreach (var button in clientJobs) button.IsEnabled = true; }
        }

        /// <summary>Shows a failure on the status line and records it with the time in the error log.</summary>
        private async void Run(Func<Task> job)
        {
            // Being async void lets Run serve directly as a click handler's body. Because nothing
            // can await it, every exception has to be caught here, or it would be raised on the
            // dispatcher.
            try { await job(); }
            catch (Exception e)
            {
                status.Text = e.Message;
                // The entry is the local time, two spaces and the exception's full text with its
                // stack trace, then a line break. A failure while writing it is swallowed, so the
                // status message still stands and nothing escapes this method.
                try { core.AppendErrorLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + e + Environment.NewLine); }
                catch { }
            }
        }

        /// <summary>
        /// Labels are 70 units wide so each row's controls start in one column. Every item is cast
        /// to FrameworkElement to set its margin, so any other UIElement would throw
        /// InvalidCastException.
        /// </summary>
        private static StackPanel Row(Panel panel, string label, params UIElement[] items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 0) };
            row.Children.Add(new TextBlock { Text = label, Width = 70, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            foreach (var item in items) { row.Children.Add(item); ((FrameworkElement)item).Margin = new Thickness(0, 0, 6, 0); }
            panel.Children.Add(row);
            return row;
        }

        /// <summary>
        /// Wraps a synchronous action as an already finished task. An exception from job is thrown
        /// while Run calls job(), which is inside Run's try, so it is caught like an async failure.
        /// </summary>
        private static Func<Task> Done(Action job)
        {
            return () => { job(); return Task.FromResult(0); };
        }

        /// <summary>
        /// Only lambdas with a void body bind here. An expression lambda that yields a Task, such
        /// as () =&gt; Update(false, false), picks the Func&lt;Task&gt; overload, so Run awaits the
        /// job rather than dropping its task.
        /// </summary>
        private Button Add(Panel row, string text, Action action)
        {
            return Add(row, text, Done(action));
        }

        private Button Add(Panel row, string text, Func<Task> action)
        {
            var button = new Button { Content = text, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += (sender, e) => Run(action);
            row.Children.Add(button);
            return button;
        }
    }
}
