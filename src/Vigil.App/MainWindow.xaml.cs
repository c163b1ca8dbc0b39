/*
 * Drives the tray panel that starts, extends and stops keep-awake sessions, and edits their
 * settings. The constructor fills the combo boxes, loads saved inputs, then calls Refresh. Input
 * handlers rebuild a session plan through TryBuildPlan to validate and preview it. Checkbox and
 * combo handlers write the settings and then redraw. The _loading flag suppresses those handlers
 * while the code sets controls itself. Refresh redraws the whole panel and RefreshClock redraws
 * only the countdown, ring and power lines. Several further methods place the window near the
 * tray, hide it when it loses focus, and only truly close it after CloseForExit.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Vigil.Core.ClosedLid;
using Vigil.Core.Power;
using Vigil.Core.Sessions;
using Vigil.Core.Settings;
using Vigil.App.Platform;

namespace Vigil.App
{
    public partial class MainWindow : Window
    {
        private readonly SessionController _controller;
        private readonly SettingsService _settings;
        private readonly IPowerStatusProvider _powerStatus;
        private readonly StartupShortcut _startup;
        private readonly IClock _clock;
        private readonly ClosedLidGuard _lid;
        /// <summary>
        /// True while controls are being set from code, so change handlers that check it return
        /// without saving or revalidating.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set the first time ShowPanel runs, so the window is auto-placed by the tray only once;
        /// after that it opens where it was left.
        /// </summary>
        private bool _positioned;
        /// <summary>
        /// Set only by CloseForExit; until then closing is turned into hiding, and ShowPanel and
        /// auto-hide do nothing once it is set.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Gap in device-independent units kept between the panel and the work-area edges, used for
        /// both placement and MaxHeight.
        /// </summary>
        private const double ScreenMargin = 12;

        protected override void OnSourceInitialized(EventArgs e)
        {
            // OnSourceInitialized is the first point at which the window has a native handle, so
            // title bar styling is applied here.
            base.OnSourceInitialized(e);
            Theme.ApplyTitleBar(this);
        }

        internal MainWindow(SessionController controller, SettingsService settings,
                            IPowerStatusProvider powerStatus, StartupShortcut startup, IClock clock,
                            ClosedLidGuard lid)
        {
            _lid = lid;
            _controller = controller;
            _settings = settings;
            _powerStatus = powerStatus;
            _startup = startup;
            _clock = clock;

            InitializeComponent();

            // Adds ten choices from 5% to 50% in steps of 5, each tagged with its int value.
            // LoadInputs later selects an item by matching its Tag, so the combos must be filled
            // first.
            for (var pct = 5; pct <= 50; pct += 5)
            {
                BatteryCutoffCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{pct}%",
                    Tag = pct
                });
            }

            foreach (var pct in ClosedLidPolicy.CutoffChoices)
            {
                LidCutoffCombo.Items.Add(new ComboBoxItem { Content = $"{pct}%", Tag = pct });
            }

            foreach (var minutes in ClosedLidPolicy.MinuteChoices)
            {
                LidMinutesCombo.Items.Add(new ComboBoxItem { Content = $"{minutes} min", Tag = minutes });
            }

            // LoadInputs must run after InitializeComponent and the combo fills, because it reads
            // and selects named controls and items.
            LoadInputs();
            VersionText.Text = AboutText;
            Refresh();
        }

        public static string AboutText
        {
            get
            {
                // The informational version falls back to "?" when the attribute is absent. The
                // company is left out when it is empty or repeats the name that already leads the
                // text.
                var assembly = Assembly.GetExecutingAssembly();
                var version = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "?";
                var company = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)
                    .OfType<AssemblyCompanyAttribute>().FirstOrDefault()?.Company;
                return string.IsNullOrEmpty(company) || company == "Keeplit"
                    ? $"Keeplit {version} · collects no data"
                    : $"Keeplit {version} · {company} · collects no data";
            }
        }

        public event EventHandler? QuitRequested;
        public event EventHandler? HiddenToTray;

        public string TrayStartLabel
        {
            get
            {
                // Built from the panel's current inputs, so the tray menu shows what Start would
                // do right now. The leading ampersand marks the access key. When the inputs do not
                // parse, the label ends in an ellipsis instead of a description.
                if (TryBuildPlan(out var plan, out _, out _))
                {
                    var what = plan.Mode switch
                    {
                        SessionMode.Duration => TimeFormat.Describe(plan.Duration!.Value),
                        SessionMode.Until => $"until {Local(plan.EndTime!.Value):t}",
                        _ => "until stopped"
                    };
                    return $"&Start session ({what})";
                }
                return "&Start session...";
            }
        }

        public static string DescribeSession(SessionSnapshot s)
        {
            // A Duration snapshot needs both EndsAt and StartedAt to be described; if either is
            // missing it falls through to "No session". For a 90-minute session started at 14:00,
            // the text is the described 1 h 30 min span plus "until" the formatted 15:30.
            return s.Mode switch
            {
                SessionMode.Duration when s.EndsAt is { } end && s.StartedAt is { } start =>
                    $"For {TimeFormat.Describe(end - start)}, until {DescribeClockTime(end)}",
                SessionMode.Until when s.EndsAt is { } end => $"Until {DescribeClockTime(end)}",
                SessionMode.Indefinite => "Until you stop it",
                _ => "No session"
            };
        }

        /// <summary>
        /// Converts to the machine's local zone and drops the offset, giving a wall-clock DateTime
        /// for date comparisons and "t" formatting.
        /// </summary>
        private static DateTime Local(DateTimeOffset t) => t.ToLocalTime().DateTime;

        private static string DescribeClockTime(DateTimeOffset t)
        {
            var local = Local(t);
            // Counts whole calendar days between the local date of the time and today's local
            // system date. 0 gives the time alone, 1 appends " tomorrow", and any other count,
            // including past dates, appends the short date.
            var days = (local.Date - DateTime.Now.Date).Days;
            var when = days switch
            {
                0 => string.Empty,
                1 => " tomorrow",
                _ => " on " + local.ToString("d", CultureInfo.CurrentCulture)
            };
            return local.ToString("t", CultureInfo.CurrentCulture) + when;
        }

        private void LoadInputs()
        {
            // Held true until every control is set, so the RadioButton, CheckBox and selection
            // events raised here do not write settings back.
            _loading = true;
            var s = _settings.Current;

            var remembered = s.RememberLastDuration;
            // Without remembering, Duration defaults to 60 minutes, shown as 1 hour 0 minutes; for
            // example, 135 remembered minutes become 2 and 15.
            var minutes = remembered ? s.LastDurationMinutes : 60;
            HoursBox.Text = (minutes / 60).ToString(CultureInfo.CurrentCulture);
            MinutesBox.Text = (minutes % 60).ToString(CultureInfo.CurrentCulture);

            // The saved end time is stored as invariant "HH:mm" by StartFromUi. When it is
            // missing, unparsable or not remembered, DefaultEndTime supplies one, which is then
            // shown in the user's short-time format.
            var endTime = remembered && s.LastEndTime != null &&
                          TimeOnly.TryParseExact(s.LastEndTime, "HH:mm", CultureInfo.InvariantCulture,
                              DateTimeStyles.None, out var parsed)
                           ? parsed
                           : DefaultEndTime();
            EndTimeBox.Text = endTime.ToString("t", CultureInfo.CurrentCulture);

            ((remembered ? s.LastMode : SessionMode.Duration) switch
            {
                SessionMode.Until => ModeUntil,
                SessionMode.Indefinite => ModeIndefinite,
                _ => ModeDuration
            }).IsChecked = true;

            KeepDisplayCheck.IsChecked = s.KeepDisplayAwake;
            RequireAcCheck.IsChecked = s.RequireAcPower;
            BatteryCutoffCheck.IsChecked = s.BatteryCutoffEnabled;
            // If the saved percentage is not one of the tags, index 3 is chosen, which is the
            // fourth item added in the constructor: 20%.
            BatteryCutoffCombo.SelectedItem = BatteryCutoffCombo.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (int)i.Tag! == s.BatteryCutoffPercent)
                ?? BatteryCutoffCombo.Items[3];
            RememberDurationCheck.IsChecked = s.RememberLastDuration;

            ClosedLidCheck.IsChecked = s.ClosedLidEnabled;
            LidAllowBatteryCheck.IsChecked = s.ClosedLidAllowBattery;
            LidCutoffCombo.SelectedItem = LidCutoffCombo.Items.Cast<ComboBoxItem>()
                .First(i => (int)i.Tag! == s.ClosedLidBatteryCutoff);
            LidMinutesCombo.SelectedItem = LidMinutesCombo.Items.Cast<ComboBoxItem>()
                .First(i => (int)i.Tag! == s.ClosedLidBatteryMinutes);

            _loading = false;
            // Runs after _loading is cleared so the visible panel and validation message match the
            // restored mode.
            UpdateModePanels();
            UpdateValidation();
        }

        /// <summary>
        /// Picks one hour from now, rounded up to the next quarter hour. For example, 14:07 becomes
        /// 15:07, then adds (15 - 7) % 15 = 8 minutes to give 15:15. At 14:00 the added amount is
        /// (15 - 0) % 15 = 0, giving 15:00.
        /// </summary>
        private TimeOnly DefaultEndTime()
        {
            var now = _clock.UtcNow.ToLocalTime();
            var candidate = now.AddHours(1);
            var rounded = candidate.AddMinutes((15 - candidate.Minute % 15) % 15);
            // Only hour and minute are kept, so a rounded time past midnight becomes an early time
            // of day with no date.
            return new TimeOnly(rounded.Hour, rounded.Minute);
        }

        /// <summary>
        /// Duration is the fallback when neither of the other two radio buttons is checked.
        /// </summary>
        private SessionMode SelectedMode =>
            ModeUntil.IsChecked == true ? SessionMode.Until :
            ModeIndefinite.IsChecked == true ? SessionMode.Indefinite :
            SessionMode.Duration;

        /// <summary>
        /// Returns true with a plan when the inputs for the selected mode are valid, otherwise
        /// false with an error message. The preview is set only for Until, and Indefinite always
        /// succeeds.
        /// </summary>
        private bool TryBuildPlan(out SessionPlan? plan, out string? error, out string? preview)
        {
            plan = null;
            preview = null;
            var now = _clock.UtcNow;

            switch (SelectedMode)
            {
                case SessionMode.Duration:
                    if (!SessionRules.TryParseDuration(HoursBox.Text, MinutesBox.Text, out var duration, out error))
                    {
                        return false;
                    }
                    plan = SessionPlan.ForDuration(duration);
                    return true;
                case SessionMode.Until:
                    if (!SessionRules.TryParseTimeOfDay(EndTimeBox.Text, CultureInfo.CurrentCulture, out var time))
                    {
                        // A time that fails to parse gets a local example message, built here from
                        // 17:30 in the current culture's short-time format.
                        error = $"Enter an end time such as {new TimeOnly(17, 30).ToString("t", CultureInfo.CurrentCulture)}.";
                        return false;
                    }
                    // Turns the time of day into an absolute end instant relative to now in the
                    // local zone. A failure leaves its own message in error.
                    if (!SessionRules.TryResolveEndTime(time, now, TimeZoneInfo.Local, out var end, out error))
                    {
                        return false;
                    }
                    plan = SessionPlan.Until(end);
                    // The preview says "today" when the end falls on today's local system date and
                    // "tomorrow" otherwise, followed by the local time and the span remaining from
                    // now.
                    preview = $"Ends {(Local(end).Date == DateTime.Now.Date ? "today" : "tomorrow")} at {Local(end).ToString("t", CultureInfo.CurrentCulture)}, in {TimeFormat.Describe(end - now)}.";
                    return true;
                default:
                    error = null;
                    plan = SessionPlan.Indefinitely();
                    return true;
            }
        }

        /// <summary>
        /// Exactly one of the three input panels is visible, the one matching SelectedMode.
        /// </summary>
        private void UpdateModePanels()
        {
            DurationPanel.Visibility = SelectedMode == SessionMode.Duration ? Visibility.Visible : Visibility.Collapsed;
            UntilPanel.Visibility = SelectedMode == SessionMode.Until ? Visibility.Visible : Visibility.Collapsed;
            IndefinitePanel.Visibility = SelectedMode == SessionMode.Indefinite ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateValidation()
        {
            // When the closed-lid setting is on, a plan that parses can still be rejected by the
            // closed-lid length rule; that message replaces the error and marks the plan invalid.
            var planValid = TryBuildPlan(out var plan, out var error, out var preview);
            if (planValid && _settings.Current.ClosedLidEnabled)
            {
                var lidComplaint = ClosedLidRules.ValidateLength(plan!, _clock.UtcNow);
                if (lidComplaint != null)
                {
                    error = lidComplaint;
                    planValid = false;
                }
            }
            SetText(ValidationText, planValid ? null : error);
            // The preview block is emptied but not collapsed (collapseWhenEmpty false), so it
            // keeps its place in the layout while the validation line comes and goes.
            SetText(EndTimePreview, SelectedMode == SessionMode.Until && planValid ? preview : null, collapseWhenEmpty: false);
        }

        private void Mode_Changed(object? sender, RoutedEventArgs? e)
        {
            if (_loading)
            {
                return;
            }
            UpdateModePanels();
            UpdateValidation();
        }

        private void Input_Changed(object? sender, TextChangedEventArgs? e)
        {
            if (!_loading)
            {
                UpdateValidation();
            }
        }

        private void Preset_Click(object? sender, RoutedEventArgs? e)
        {
            // Each preset button carries its length in minutes as a string Tag, parsed
            // invariantly. For example "90" fills 1 hour and 30 minutes and then selects Duration
            // mode.
            var minutes = int.Parse((string)((Button)sender!).Tag, CultureInfo.InvariantCulture);
            HoursBox.Text = (minutes / 60).ToString(CultureInfo.CurrentCulture);
            MinutesBox.Text = (minutes % 60).ToString(CultureInfo.CurrentCulture);
            ModeDuration.IsChecked = true;
        }

        public bool StartFromUi()
        {
            // An already running session counts as success, so callers treat a repeat Start as
            // done rather than as an error.
            if (_controller.Current.IsActive)
            {
                return true;
            }
            if (!TryBuildPlan(out var plan, out var error, out _))
            {
                UpdateValidation();
                // UpdateValidation runs first so the inline message matches the one shown in the
                // message banner.
                ShowMessage(error ?? "Check the session settings.", isError: true);
                return false;
            }

            // Options are read from saved settings, not straight from the checkboxes; the checkbox
            // handlers keep the two in step.
            var result = _controller.Start(plan!,
                new SessionOptions(_settings.Current.KeepDisplayAwake, _settings.Current.ClosedLidEnabled));
            if (result.Succeeded && _settings.Current.RememberLastDuration)
            {
                // Saves only after a successful start with remembering on. Duration stores whole
                // minutes, with (int) dropping any seconds. Until stores local "HH:mm" invariant
                // text, the form LoadInputs parses back. Any save error is shown but does not
                // change the return value.
                ReportSaveError(_settings.Update(s => plan!.Mode switch
                {
                    SessionMode.Duration => s with { LastMode = plan.Mode, LastDurationMinutes = (int)plan.Duration!.Value.TotalMinutes },
                    SessionMode.Until => s with { LastMode = plan.Mode, LastEndTime = Local(plan.EndTime!.Value).ToString("HH:mm", CultureInfo.InvariantCulture) },
                    _ => s with { LastMode = plan.Mode }
                }));
            }
            return result.Succeeded;
        }

        public void ExtendFromUi()
        {
            // Any extend failure is shown in the banner, and the panel is redrawn either way so
            // the countdown and Extend button state are current.
            var result = _controller.Extend();
            if (!result.Succeeded)
            {
                ShowMessage(result.Error!, isError: true);
            }
            Refresh();
        }

        private void Start_Click(object? sender, RoutedEventArgs? e)
        {
            if (StartFromUi())
            {
                StopButton.Focus();
            }
        }

        private void Stop_Click(object? sender, RoutedEventArgs? e)
        {
            _controller.Stop(SessionEndReason.UserStopped);
            StartButton.Focus();
        }

        private void Extend_Click(object? sender, RoutedEventArgs? e)
        {
            ExtendFromUi();
        }

        /// <summary>
        /// Only raises QuitRequested; the window does not close itself here, since closing is left
        /// to whoever handles the event, through CloseForExit.
        /// </summary>
        private void Quit_Click(object? sender, RoutedEventArgs? e) => QuitRequested?.Invoke(this, EventArgs.Empty);

        private void Hide_Click(object? sender, RoutedEventArgs? e) => HideToTray();

        private void Setting_Changed(object? sender, RoutedEventArgs? e)
        {
            if (_loading)
            {
                return;
            }

            // Switching the lid policy on triggers the disclosure; turning it off never does.
            if (sender == ClosedLidCheck && ClosedLidCheck.IsChecked == true)
            {
                ConfirmThenCheck(ClosedLidCheck,
                    () => ClosedLidDisclosure.ForTurningOn(_lid.DescribeCurrent(), _settings.Current.ToLidPolicy()));
                return;
            }
            if (sender == LidAllowBatteryCheck && LidAllowBatteryCheck.IsChecked == true)
            {
                ConfirmThenCheck(LidAllowBatteryCheck,
                    () => ClosedLidDisclosure.ForAllowingBattery(_settings.Current.ToLidPolicy()));
                return;
            }

            SaveCheckboxes(sender);
        }

        // Users expect a dialogue to come before the consequence, so the change is rolled back before the prompt opens.
        private void ConfirmThenCheck(CheckBox box, Func<Disclosure> disclosure)
        {
            // Unchecks at once without raising handlers. BeginInvoke runs the dialog after the
            // current click has finished. The box is re-checked and saved only if the user
            // confirms, and focus returns to the box either way.
            SetCheckedQuietly(box, false);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (DisclosureDialog.Confirm(this, disclosure()))
                {
                    SetCheckedQuietly(box, true);
                    SaveCheckboxes(box);
                }
                box.Focus();
            }));
        }

        /// <summary>
        /// Writes all six checkboxes together from their current state, so whichever box sent the
        /// change, the saved set matches the screen.
        /// </summary>
        private void SaveCheckboxes(object? sender)
        {
            ReportSaveError(_settings.Update(s => s with
            {
                KeepDisplayAwake = KeepDisplayCheck.IsChecked == true,
                RequireAcPower = RequireAcCheck.IsChecked == true,
                BatteryCutoffEnabled = BatteryCutoffCheck.IsChecked == true,
                RememberLastDuration = RememberDurationCheck.IsChecked == true,
                ClosedLidEnabled = ClosedLidCheck.IsChecked == true,
                ClosedLidAllowBattery = LidAllowBatteryCheck.IsChecked == true
            }));
            if (sender == ClosedLidCheck)
            {
                // Only the closed-lid box changes what UpdateValidation checks, since the length
                // rule applies only when that setting is on.
                UpdateValidation();
            }
            // Takes effect immediately when a session is already running.
            if (sender == KeepDisplayCheck)
            {
                _controller.SetKeepDisplayAwake(KeepDisplayCheck.IsChecked == true);
            }
            else if (sender == BatteryCutoffCheck)
            {
                // A changed battery cutoff is checked against power at once rather than waiting
                // for the next power poll.
                _controller.CheckPowerNow();
            }
            Refresh();
        }

        private void BatteryCutoff_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            // The pattern match also filters out a null selection or an item without an int Tag.
            if (_loading || BatteryCutoffCombo.SelectedItem is not ComboBoxItem { Tag: int pct })
            {
                return;
            }
            ReportSaveError(_settings.Update(s => s with { BatteryCutoffPercent = pct }));
            _controller.CheckPowerNow();
            Refresh();
        }

        private void SetCheckedQuietly(CheckBox box, bool value)
        {
            // Restores the earlier value rather than clearing it, so a quiet set made while
            // LoadInputs or another quiet set is running leaves _loading true.
            var was = _loading;
            _loading = true;
            box.IsChecked = value;
            _loading = was;
        }

        private void LidInfo_Click(object? sender, RoutedEventArgs? e)
        {
            DisclosureDialog.Show(this, ClosedLidDisclosure.ForTurningOn(_lid.DescribeCurrent(), _settings.Current.ToLidPolicy()));
        }

        private void LidCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            if (_loading || LidCutoffCombo.SelectedItem is not ComboBoxItem { Tag: int pct })
            {
                return;
            }
            // Both lid combos are saved together, so nothing is written unless each has a tagged
            // item selected.
            if (LidMinutesCombo.SelectedItem is not ComboBoxItem { Tag: int minutes })
            {
                return;
            }
            ReportSaveError(_settings.Update(s => s with { ClosedLidBatteryCutoff = pct, ClosedLidBatteryMinutes = minutes }));
            Refresh();
        }

        private void LaunchAtSignIn_Changed(object? sender, RoutedEventArgs? e)
        {
            if (_loading)
            {
                return;
            }
            try
            {
                if (LaunchAtSignInCheck.IsChecked == true)
                {
                    _startup.Enable();
                }
                else
                {
                    _startup.Disable();
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or COMException)
            {
                ShowMessage("Couldn't change the Startup shortcut: " + ex.Message, isError: true);
            }
            // Re-reads the real state after both success and failure, so the checkbox shows what
            // exists on disk rather than what was clicked.
            RefreshStartupState();
        }

        private void RefreshStartupState()
        {
            var state = _startup.GetState();
            var was = _loading;
            _loading = true;
            // Any state but Off counts as on, so a shortcut for another copy or one turned off in
            // Windows Settings still shows checked, with the status line explaining which.
            LaunchAtSignInCheck.IsChecked = state != StartupState.Off;
            _loading = was;
            LaunchAtSignInStatus.Text = state switch
            {
                StartupState.On => "On. Keeplit starts in the tray from a shortcut in your Startup folder: " + _startup.ShortcutPath,
                StartupState.OnForAnotherCopy => "On, but the shortcut opens a different copy of Keeplit. Turn this off and on again to use this copy.",
                StartupState.DisabledInWindowsSettings => "The Startup shortcut exists but is turned off in Windows Settings > Apps > Startup. Turn it on there, or clear this box to remove the shortcut.",
                _ => "Off. Turning this on adds a Keeplit shortcut to your Startup folder; turning it off removes it."
            };
        }

        private void ReportSaveError(string? error)
        {
            if (error != null)
            {
                ShowMessage(error, isError: true);
            }
        }

        public void Refresh()
        {
            // Redraws everything from one controller snapshot, then chains into
            // RefreshStartupState and RefreshClock so one call brings the whole panel up to date.
            var snap = _controller.Current;

            StatusPillText.Text = snap.IsActive ? "Awake" : "Inactive";
            StatusPill.SetResourceReference(Border.BackgroundProperty, snap.IsActive ? "ActivePillBrush" : "IdlePillBrush");
            StatusPillText.SetResourceReference(TextBlock.ForegroundProperty, snap.IsActive ? "ActivePillTextBrush" : "IdlePillTextBrush");
            SetText(StatusTitle, snap.IsActive ? "Keeping your PC awake" : "Your PC can sleep normally");

            if (snap.IsActive)
            {
                ModeText.Text = $"{DescribeSession(snap)} · started {Local(snap.StartedAt!.Value).ToString("t", CultureInfo.CurrentCulture)}";
                DisplayText.Text = snap.KeepDisplayAwake
                    ? "Display: kept on (Windows accepted a system + display request)"
                    : "Display: allowed to turn off (Windows accepted a system-only request)";
            }
            else
            {
                ModeText.Text = "No session is running.";
                DisplayText.Text = _settings.Current.KeepDisplayAwake
                    ? "Display: will be kept on during sessions"
                    : "Display: allowed to turn off during sessions";
            }

            // While a session runs, the inputs card and Start are hidden and Stop is shown; Start
            // and Stop are disabled as well as hidden, so focus and keys cannot reach the hidden
            // one.
            SessionCard.Visibility = snap.IsActive ? Visibility.Collapsed : Visibility.Visible;
            StartButton.IsEnabled = !snap.IsActive;
            StopButton.IsEnabled = snap.IsActive;
            StartButton.Visibility = snap.IsActive ? Visibility.Collapsed : Visibility.Visible;
            StopButton.Visibility = snap.IsActive ? Visibility.Visible : Visibility.Collapsed;
            ExtendButton.IsEnabled = _controller.CanExtend;
            // Extend is shown only for sessions with an end time, meaning Duration or Until, and
            // enabled only when the controller allows it.
            ExtendButton.Visibility = snap.IsActive && snap.EndsAt != null ? Visibility.Visible : Visibility.Collapsed;
            ExtendButton.ToolTip = _controller.CanExtend ? "Add 15 minutes to this session" : "Sessions can last at most 24 hours in total";
            // Lid settings are locked during a session. The lid cutoff and minutes combos are
            // usable only when the lid policy is on and battery use is allowed.
            LidSettingsPanel.IsEnabled = !snap.IsActive;
            var lidEnabled = _settings.Current.ClosedLidEnabled;
            LidAllowBatteryCheck.IsEnabled = lidEnabled;
            LidCutoffCombo.IsEnabled = LidMinutesCombo.IsEnabled = lidEnabled && _settings.Current.ClosedLidAllowBattery;
            LidCurrentText.Text = "Windows now: " + _lid.DescribeCurrent() + ".";
            SetText(LidText,
                snap.IsActive && snap.ClosedLid
                    ? "Lid: OK to close" + (snap.EndsAt is { } deadline ? " until " + deadline.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) : string.Empty) +
                      ". After that your lid setting goes back to normal and, if the lid is still closed, the laptop sleeps after your usual idle time." +
                      (_settings.Current.ClosedLidAllowBattery ? string.Empty : " Keep it plugged in: unplugging ends the session.")
                    : !snap.IsActive && lidEnabled
                        ? "Lid: the next session will keep running with the lid closed (up to 4 hours, plugged in" + (_settings.Current.ClosedLidAllowBattery ? " or on battery)." : ").")
                        : null);

            RefreshStartupState();
            RefreshClock();
        }

        public void RefreshClock()
        {
            var snap = _controller.Current;
            var now = _clock.UtcNow;

            // RemainingAt gives a value only for a session with an end. The ring shows the share
            // of the total still left: with 15 of 60 minutes remaining it is 900 / 3600 = 0.25. A
            // zero-length total gives an empty ring.
            if (snap.RemainingAt(now) is { } remaining)
            {
                CountdownText.Text = TimeFormat.Countdown(remaining) + " left";
                SetAutomationName(CountdownText, TimeFormat.Describe(remaining) + " remaining");
                CountdownRow.Visibility = Visibility.Visible;

                var total = snap.EndsAt!.Value - snap.StartedAt!.Value;
                SetRing(total > TimeSpan.Zero ? remaining.TotalSeconds / total.TotalSeconds : 0);
            }
            else
            {
                // An active session with no end, the Indefinite mode, counts up from its start and
                // shows a full ring.
                if (snap.IsActive && snap.StartedAt is { } started)
                {
                    CountdownText.Text = "Running for " + TimeFormat.Countdown(now - started);
                    SetAutomationName(CountdownText, "Running for " + TimeFormat.Describe(now - started));
                    CountdownRow.Visibility = Visibility.Visible;
                    SetRing(1);
                }
                else
                {
                    CountdownRow.Visibility = Visibility.Collapsed;
                }
            }

            var power = _powerStatus.GetStatus();
            SetText(PowerText, "Power: " + power.Describe());
            // The reason a start would be refused is shown only while no session is running.
            SetText(BlockingText, snap.IsActive ? null : BlockingReason(power));

            // Revalidating on each clock tick updates the Until preview's remaining time as well
            // as the today/tomorrow wording.
            if (!snap.IsActive && SelectedMode == SessionMode.Until)
            {
                UpdateValidation(); // keeps the "today"/"tomorrow" context honest across midnight
            }
        }

        /// <summary>
        /// Runs the same pre-start power check as the saved safeguards against the current power
        /// status and returns its reason when starting is not allowed.
        /// </summary>
        private string? BlockingReason(PowerStatus power)
        {
            var verdict = PowerSafeguards.CheckBeforeStart(_settings.Current.ToSafeguards(), power);
            return verdict.IsAllowed ? null : "Can't start right now: " + verdict.Reason;
        }

        /// <summary>
        /// Starts at -1 so the first SetRing call always differs by at least 1 and draws the ring.
        /// </summary>
        private double _ringFraction = -1;

        private void SetRing(double fraction)
        {
            // Clamps to 0..1, then skips the rebuild when the change is under 0.0005, about 0.05%
            // of the circle, so repeated ticks with the same value do not replace the geometry.
            fraction = Math.Max(0, Math.Min(1, fraction));
            if (Math.Abs(fraction - _ringFraction) < 0.0005)
            {
                return;
            }
            _ringFraction = fraction;

            const double radius = 29;
            var center = new Point(32, 32);
            // A full ring is drawn as an ellipse, because an arc whose end point equals its start
            // point draws nothing.
            if (fraction >= 0.9999)
            {
                RingArc.Data = new System.Windows.Media.EllipseGeometry(center, radius, radius);
                return;
            }

            // The arc starts at the top of a 29-radius circle centred at (32, 32) and runs
            // clockwise. For 0.25 the sweep is pi/2, so it ends at (61, 32), the right-hand side.
            // isLargeArc is needed beyond 0.5 so the longer of the two possible arcs is chosen.
            var sweep = fraction * 2 * Math.PI;
            var start = new Point(center.X, center.Y - radius);
            var end = new Point(center.X + radius * Math.Sin(sweep), center.Y - radius * Math.Cos(sweep));
            var figure = new System.Windows.Media.PathFigure { StartPoint = start, IsClosed = false };
            figure.Segments.Add(new System.Windows.Media.ArcSegment(end, new Size(radius, radius), 0,
                isLargeArc: fraction > 0.5,
                sweepDirection: System.Windows.Media.SweepDirection.Clockwise,
                isStroked: true));
            var geometry = new System.Windows.Media.PathGeometry();
            geometry.Figures.Add(figure);
            // Frozen geometry cannot be changed afterwards, which lets WPF skip change tracking on
            // it. A fraction of 0 clears the path instead of drawing a zero-length arc.
            geometry.Freeze();
            RingArc.Data = fraction <= 0 ? null : geometry;
        }

        private static void SetAutomationName(DependencyObject element, string name)
        {
            // Gives screen readers the spoken form of the countdown, while the visible text keeps
            // the compact form.
            System.Windows.Automation.AutomationProperties.SetName(element, name);
        }

        private static void SetText(TextBlock block, string? text, bool collapseWhenEmpty = true)
        {
            // Assigns only when the text differs, and by default collapses the block when the text
            // is null or empty, so blank lines take no space.
            if (block.Text != (text ?? string.Empty))
            {
                block.Text = text ?? string.Empty;
            }
            if (collapseWhenEmpty)
            {
                block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public void ShowMessage(string text, bool isError)
        {
            // The banner stays visible until ClearMessage or its dismiss button; a later call
            // replaces its text and colours.
            MessageText.Text = text;
            MessageText.SetResourceReference(TextBlock.ForegroundProperty, isError ? "ErrorBrush" : "InfoBrush");
            MessageBorder.SetResourceReference(Border.BackgroundProperty, isError ? "ErrorBackgroundBrush" : "InfoBackgroundBrush");
            MessageBorder.SetResourceReference(Border.BorderBrushProperty, isError ? "ErrorBrush" : "InfoBrush");
            MessageBorder.Visibility = Visibility.Visible;
        }

        public void ClearMessage() => MessageBorder.Visibility = Visibility.Collapsed;

        private void DismissMessage_Click(object? sender, RoutedEventArgs? e)
        {
            ClearMessage();
            (StartButton.IsEnabled ? StartButton : StopButton).Focus();
        }

        public void ShowPanel()
        {
            // Once exiting has begun the panel must not reappear, because OnClosing would then be
            // closing a window that was just shown again.
            if (_exiting)
            {
                return;
            }
            Refresh();

            Rect area = SystemParameters.WorkArea;
            // The panel may be at most as tall as the work area less the margin at top and bottom,
            // so placement can always keep it on screen.
            MaxHeight = area.Height - 2 * ScreenMargin;

            if (!IsVisible)
            {
                Show();
            }
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            // Only the first opening anchors the panel to the tray and turns on re-anchoring as
            // its size changes.
            if (!_positioned)
            {
                _anchoredToTray = true;
                _positioned = true;
                AnchorToTray();
            }
            Activate();
            (StartButton.IsEnabled ? StartButton : StopButton).Focus();
        }

        private bool _anchoredToTray;
        private bool _moving;

        // Growing upward while the window can't reach a fixed top would push it off the screen.
        private void AnchorToTray()
        {
            Rect area = SystemParameters.WorkArea; // in WPF device-independent units
            // UpdateLayout makes ActualWidth and ActualHeight current before they are used.
            // _moving stops OnLocationChanged from treating this move as the user dragging the
            // window.
            UpdateLayout();
            _moving = true;
            Left = area.Right - ActualWidth - ScreenMargin;
            Top = Math.Max(area.Top + ScreenMargin, area.Bottom - ActualHeight - ScreenMargin);
            _moving = false;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // While still anchored, a change in height re-places the panel so its bottom edge
            // stays by the tray.
            if (_anchoredToTray && sizeInfo.HeightChanged)
            {
                AnchorToTray();
            }
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // A move made while visible but not by AnchorToTray is taken as the user's, and from
            // then on the panel stays where they put it.
            if (!_moving && IsVisible)
            {
                _anchoredToTray = false;
            }
        }

        public void TogglePanel()
        {
            // A visible panel that has focus is hidden. A visible one without focus is brought
            // forward by ShowPanel.
            if (IsVisible && IsActive)
            {
                HideToTray();
                return;
            }
            // A tray click that has just deactivated and hidden the panel should not reopen it.
            if (DateTime.UtcNow - _autoHiddenAt < TimeSpan.FromMilliseconds(500))
            {
                return;
            }
            ShowPanel();
        }

        /// <summary>
        /// Starts at MinValue so the first toggle is never inside the 500 ms window.
        /// </summary>
        private DateTime _autoHiddenAt = DateTime.MinValue;

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Losing focus hides the panel unless it is exiting or owns an open window, such as
            // the disclosure dialog, which would otherwise hide its own owner.
            if (!_exiting && IsVisible && OwnedWindows.Count == 0)
            {
                _autoHiddenAt = DateTime.UtcNow;
                HideToTray();
            }
        }

        private void HideToTray()
        {
            // HiddenToTray is raised after every hide, whether by button, Escape, deactivation or
            // an attempted close.
            Hide();
            HiddenToTray?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Escape over an open dropdown should close the dropdown, not the panel.
            if (e.Key == Key.Escape && !BatteryCutoffCombo.IsDropDownOpen
                && !LidCutoffCombo.IsDropDownOpen && !LidMinutesCombo.IsDropDownOpen)
            {
                HideToTray();
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_exiting)
            {
                // Until CloseForExit has set _exiting, a close request is cancelled and turned
                // into hiding to the tray.
                e.Cancel = true;
                HideToTray();
            }
            base.OnClosing(e);
        }

        public void CloseForExit()
        {
            // _exiting must be set before Close so that OnClosing lets the close go through.
            _exiting = true;
            Close();
        }
    }
}
