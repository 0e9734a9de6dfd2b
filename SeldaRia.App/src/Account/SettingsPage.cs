/*
 * Builds the settings page and the dialog used to change the backend address. Every server change
 * goes through the same steps: trim the text, check it with Validate, then Apply, which switches
 * the API base, signs the user out if needed and reloads config from the new server. The page
 * fills its controls in LoadValues with _loading raised, so the toggle handlers save preferences
 * only when the user flips them. The updates card is rebuilt from scratch whenever the shared
 * updater raises PropertyChanged, and the page listens only while it is loaded.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using SeldaRia.Viewer;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;
using static SeldaRia.UI.Ui;

namespace SeldaRia.App.Account;

public static class ServerSettings
{
	// The backend address.
	public static string Current => AppModel.Shared.Api.BaseUrl.ToString().TrimEnd('/');
	/// <summary>
	/// A plain string comparison with ApiClient.DefaultBase, so the reset link is hidden only when
	/// the trimmed address matches it exactly.
	/// </summary>
	public static bool IsDefault => Current == ApiClient.DefaultBase;

	// Null when the text is something we can use.
	public static string? Validate(string text)
	{
		string value = text.Trim().TrimEnd('/');
		// Whitespace-only or slash-only input is empty at this point.
		if (value.Length == 0) return "Enter the server address.";
		// A relative path fails TryCreate, and an absolute URI with any scheme other than http or
		// https, or with no host, is rejected too.
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
			|| uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host))
			return "Enter a full URL, like https://seldaria.in/api";
		// Callers treat null as valid and show any other value as the error text.
		return null;
	}

	/// <summary>
	/// Apply does not validate, so callers run Validate first. Any exception from SetBase reaches
	/// the caller, which shows ex.Message.
	/// </summary>
	public static void Apply(string text)
	{
		var model = AppModel.Shared;
		string value = text.Trim().TrimEnd('/');
		// An unchanged address returns here, so saving the same value keeps the session.
		if (value == Current) return;
		model.Api.SetBase(value);
		Log.Info("app", "server changed");
		// The new base is set before signing out and reloading, so the config load targets the new
		// server. LoadConfigAsync is started without being awaited.
		if (model.IsSignedIn) model.SignOut();
		model.Config = null;
		model.LoadConfigAsync();
	}

	// Returns true when the address changed.
	public static async System.Threading.Tasks.Task<bool> ShowDialogAsync(XamlRoot root)
	{
		// Prefilled with the current address, which a Save without edits leaves as it is.
		var input = TextBox("https://seldaria.in/api", Current);
		input.MinWidth = 380;
		var error = ErrorText();
		// The link only fills the box; nothing is applied until Save.
		var hosted = Link("Use SeldaRia (seldaria.in)", (_, _) => input.Text = "https://seldaria.in/api");

		var content = VStack(10,
			Footnote("Only change this to use your own SeldaRia server or for development, e.g. http://localhost:8080/api.", null, wrap: true),
			input, error, hosted);

		var dialog = Dialogs.Create(root, "Server", content, "Save");
		// Any edit clears the previous validation or apply error.
		input.TextChanged += (_, _) => Ui.ShowError(error, null);

		bool changed = false;
		// Setting e.Cancel keeps the dialog open, so the user can correct a bad address or read
		// the apply error.
		dialog.PrimaryButtonClick += (_, e) =>
		{
			string? problem = Validate(input.Text);
			if (problem is not null) { Ui.ShowError(error, problem); e.Cancel = true; return; }
			// changed compares Current before and after, so saving the same address returns false.
			// Unlike the page path, this does not ask before signing out.
			try { string before = Current; Apply(input.Text); changed = before != Current; }
			catch (Exception ex) { Ui.ShowError(error, ex.Message); e.Cancel = true; }
		};
		// changed is set only by the Save handler, so closing the dialog any other way returns
		// false.
		await Dialogs.ShowAsync(dialog);
		return changed;
	}
}

/// <summary>
/// Refresh rereads every stored value and redraws the updates card.
/// </summary>
public sealed class SettingsPage : UserControl, IRefreshable
{
	private readonly AppModel _model = AppModel.Shared;
	private readonly SeldaRia.App.Update.Updater _updater = SeldaRia.App.Update.Updater.Shared;

	private readonly TextBox _server = TextBox("https://seldaria.in/api");
	private readonly TextBlock _serverError = ErrorText();
	private readonly Button _serverApply;
	private readonly HyperlinkButton _serverReset;
	private readonly ToggleSwitch _startup = Toggle();
	private readonly TextBlock _folder = Text("", 13, Regular, Theme.Text, wrap: true)
		.With(t => t.IsTextSelectionEnabled = true);
	private readonly HyperlinkButton _folderReset;
	private readonly ToggleSwitch _autoplayNext = Toggle();
	private readonly ToggleSwitch _rememberPosition = Toggle();
	private readonly StackPanel _updates = VStack(12);
	/// <summary>
	/// Raised while LoadValues sets controls, so those changes do not write preferences back or
	/// call StartupLaunch.Set.
	/// </summary>
	private bool _loading;

	public SettingsPage()
	{
		// The Apply button, the Enter key and the reset link all use ApplyServerAsync, which does
		// the confirmation and validation.
		_serverApply = GhostButton("Apply", onClick: async (_, _) => await ApplyServerAsync(_server.Text));
		_serverReset = Link("Use SeldaRia", async (_, _) => await ApplyServerAsync("https://seldaria.in/api"));
		// Stores an empty folder preference, then reloads so the label and the link's visibility
		// show what Prefs reports afterwards.
		_folderReset = Link("Reset", (_, _) => { Prefs.DownloadFolder = ""; LoadValues(); });

		var page = VStack(22,
			Cards.PageHeader("Settings", "How SeldaRia works on this PC."),
			Cards.Card("General", General()),
			Cards.Card("Player", Player()),
			Cards.Card("Folder sync", new SeldaRia.App.Sync.SyncSettingsView(), 18),
			Cards.Card("Updates", _updates, 18),
			Cards.Card("About", About()));

		Content = Page(page);

		// These take effect while you type; saving is for the server address alone, since
		// a half-typed address would end the session as soon as it's swapped.
		_server.TextChanged += (_, _) =>
		{
			Ui.ShowError(_serverError, null);
			// Apply is enabled only when the trimmed text differs from the current address.
			_serverApply.IsEnabled = _server.Text.Trim().TrimEnd('/') != ServerSettings.Current;
		};
		_server.KeyDown += async (_, e) => { if (e.Key == VirtualKey.Enter) await ApplyServerAsync(_server.Text); };

		_startup.Toggled += (_, _) =>
		{
			if (_loading) return;
			// If Set fails, the switch goes back to the real state under _loading, so the revert
			// does not call Set again.
			if (!StartupLaunch.Set(_startup.IsOn))
			{
				MainShell.Current?.Toasts.Show("Couldn't change the startup setting.", true);
				_loading = true; _startup.IsOn = StartupLaunch.IsEnabled; _loading = false;
			}
		};
		_autoplayNext.Toggled += (_, _) => { if (!_loading) Prefs.AutoplayNext = _autoplayNext.IsOn; };
		_rememberPosition.Toggled += (_, _) => { if (!_loading) Prefs.RememberPosition = _rememberPosition.IsOn; };

		// Subscribing only while loaded keeps the shared updater from redrawing an off-screen
		// page. Rendering on Loaded catches changes missed while unloaded.
		Loaded += (_, _) => { _updater.PropertyChanged += OnUpdaterChanged; RenderUpdates(); };
		Unloaded += (_, _) => _updater.PropertyChanged -= OnUpdaterChanged;

		LoadValues();
		RenderUpdates();
	}

	public void Refresh()
	{
		LoadValues();
		RenderUpdates();
	}

	/// <summary>
	/// Empty On and Off content hides the switch's built-in labels, so only the row title describes
	/// it.
	/// </summary>
	private static ToggleSwitch Toggle() => new()
	{
		OnContent = "", OffContent = "", MinWidth = 0,
		HorizontalAlignment = HorizontalAlignment.Right,
	};

	private void LoadValues()
	{
		_loading = true;
		_server.Text = ServerSettings.Current;
		// The text now equals the current address, so there is nothing to apply.
		_serverApply.IsEnabled = false;
		Ui.SetVisible(_serverReset, !ServerSettings.IsDefault);
		_startup.IsOn = StartupLaunch.IsEnabled;
		_folder.Text = Prefs.DownloadFolder;
		Ui.SetVisible(_folderReset, Prefs.HasCustomDownloadFolder);
		_autoplayNext.IsOn = Prefs.AutoplayNext;
		_rememberPosition.IsOn = Prefs.RememberPosition;
		_loading = false;
	}

	// ---- General ----

	private UIElement General()
	{
		var serverRow = VStack(8,
			Row(null, Text("Server", 13, Medium), _serverReset, 8),
			Row(null, _server, _serverApply.With(b => b.VerticalAlignment = VerticalAlignment.Center), 8),
			_serverError,
			Caption("Only change this to use your own SeldaRia server or for development, e.g. http://localhost:8080/api. Changing it signs you out."));
		serverRow.Padding = new Thickness(18, 14, 18, 14);

		var folderRow = HStack(12,
			_folderReset.With(l => l.VerticalAlignment = VerticalAlignment.Center),
			GhostButton("Open", "\uE838", onClick: (_, _) => Shell.OpenFile(Prefs.DownloadFolder)),
			GhostButton("Change…", onClick: async (_, _) => await ChangeFolderAsync()));
		folderRow.VerticalAlignment = VerticalAlignment.Center;

		var folder = VStack(4, Text("Download folder", 13, Medium), _folder,
			Caption("Your own files download here. Files from other people's share links stay in the Downloads library inside SeldaRia."));

		var folderRowContent = Row(null, folder, folderRow, 14);
		folderRowContent.Padding = new Thickness(18, 14, 18, 14);

		return Cards.Rows(
			serverRow,
			ToggleRow("Open SeldaRia when you sign in to Windows", "Handy with folder sync.", _startup),
			folderRowContent);
	}

	private static Grid ToggleRow(string title, string? detail, ToggleSwitch toggle)
	{
		var left = VStack(2, Text(title, 13, Medium));
		if (detail is not null) left.Children.Add(Caption(detail));
		left.VerticalAlignment = VerticalAlignment.Center;
		toggle.VerticalAlignment = VerticalAlignment.Center;
		// Gives the switch its row title as its accessible name, since its own content is empty.
		AutomationProperties.SetName(toggle, title);
		var row = Row(null, left, toggle, 14);
		row.Padding = new Thickness(18, 10, 12, 10);
		return row;
	}

	// Saving a different server ends the session, so check first.
	private async System.Threading.Tasks.Task ApplyServerAsync(string text)
	{
		// An unchanged address resets the box to its trimmed form and disables Apply instead of
		// doing nothing.
		string target = text.Trim().TrimEnd('/');
		if (target == ServerSettings.Current) { LoadValues(); return; }
		string? error = ServerSettings.Validate(target);
		if (error is not null) { Ui.ShowError(_serverError, error); return; }

		// The confirmation appears only when signed in; otherwise the short-circuit skips it.
		bool proceed = !_model.IsSignedIn || await Dialogs.ConfirmAsync(XamlRoot, "Change server?",
			$"SeldaRia will use {target} and sign you out.", "Change server");
		if (!proceed) return;

		// LoadValues runs only on success, so after a failure the typed text stays for correction.
		try { ServerSettings.Apply(target); LoadValues(); }
		catch (Exception ex) { Ui.ShowError(_serverError, ex.Message); }
	}

	private async System.Threading.Tasks.Task ChangeFolderAsync()
	{
		// The folder picker needs the main window; without it the button does nothing.
		if (App.Current?.MainWindow is not MainWindow window) return;
		try
		{
			string? folder = await Pickers.FolderAsync(window);
			// Null or empty means the picker was cancelled, and the preference is left alone.
			if (string.IsNullOrEmpty(folder)) return;
			Prefs.DownloadFolder = folder;
			LoadValues();
		}
		catch (Exception ex) { Log.Warn("settings", "folder picker: " + ex.Message); }
	}

	private UIElement Player() => Cards.Rows(
		ToggleRow("Play the next video automatically", "When a video ends, the next one in the folder starts.", _autoplayNext),
		ToggleRow("Resume where you left off", "Videos pick up from the last position you watched.", _rememberPosition));

	// ---- Updates ----

	private void OnUpdaterChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RenderUpdates();

	private void RenderUpdates()
	{
		// The whole card is rebuilt each time, so each button's enabled state and each label come
		// from the updater's current state.
		_updates.Children.Clear();

		_updates.Children.Add(Row(null,
			VStack(2, Text("SeldaRia " + AppModel.Version, 14, SemiBold), Caption($"Build {AppModel.BuildNumber}" +
				(_updater.LastChecked is { } last ? " · Last checked " + Format.Date(last) : ""), wrap: false)),
			GhostButton("Check for updates", "\uE72C", onClick: null).With(b =>
			{
				// Checking is blocked while a check, download or install is in progress.
				b.IsEnabled = !_updater.Checking
					&& _updater.Phase is not (SeldaRia.App.Update.Updater.UpdatePhase.Downloading or SeldaRia.App.Update.Updater.UpdatePhase.Installing);
				b.Click += async (_, _) =>
				{
					// With no manifest URL, no check runs and a toast explains why.
					if (SeldaRia.App.Update.Updater.ManifestUrl is null)
					{
						MainShell.Current?.Toasts.Show("Updates are checked in release builds (or with -debugUpdateManifest).", false);
						return;
					}
					await _updater.CheckAsync();
					// The up-to-date toast appears only when the check ended with no error and no
					// update; an error shows in the redrawn card instead.
					if (_updater.CheckError is null && _updater.Available is null)
						MainShell.Current?.Toasts.Show("SeldaRia is up to date.", false);
				};
				b.VerticalAlignment = VerticalAlignment.Center;
			})!,
			14));

		if (_updater.Checking)
			_updates.Children.Add(HStack(8, Spinner(14), Caption("Checking for updates…", wrap: false)));
		else if (_updater.CheckError is { } checkError)
			_updates.Children.Add(Caption(checkError, Theme.Danger));

		if (_updater.Available is { } update)
		{
			var details = VStack(2, Text("Version " + update.Version + " is available", 13, SemiBold));
			if (!string.IsNullOrWhiteSpace(update.Notes)) details.Children.Add(Caption(update.Notes!.Trim()));

			// Progress is a fraction: 0.42 gives a bar value of 42 and "42%", the int cast turns
			// 0.999 into 99%, and 0 or less shows an indeterminate bar.
			UIElement action = _updater.Phase switch
			{
				SeldaRia.App.Update.Updater.UpdatePhase.Downloading => VStack(4,
					new ProgressBar { Value = _updater.Progress * 100, Maximum = 100, Width = 160, IsIndeterminate = _updater.Progress <= 0 },
					Caption($"Downloading… {(int)(_updater.Progress * 100)}%", wrap: false)),
				SeldaRia.App.Update.Updater.UpdatePhase.Installing => HStack(8, Spinner(14), Caption("Installing — SeldaRia will reopen", wrap: false)),
				_ => AccentButton(_updater.Phase == SeldaRia.App.Update.Updater.UpdatePhase.Failed ? "Try again" : "Update now", "\uE896", onClick: (_, _) => _updater.Install()),
			};
			if (action is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;

			_updates.Children.Add(Divider());
			_updates.Children.Add(Row(
				Icon("\uE896", 18, Theme.Accent).With(i => i.VerticalAlignment = VerticalAlignment.Top),
				details, action, spacing: 12));

			// The failure row needs both the Failed phase and a non-null Error message.
			if (_updater.Phase == SeldaRia.App.Update.Updater.UpdatePhase.Failed && _updater.Error is { } failure)
			{
				_updates.Children.Add(Row(null, Caption(failure, Theme.Danger),
					Link("Download from the website", (_, _) => SeldaRia.App.Update.Updater.OpenDownloadPage()), 8));
			}
		}
	}

	private UIElement About() => Cards.Rows(
		Cards.Row("Version", $"{AppModel.Version} ({AppModel.BuildNumber})"),
		Cards.Row("Device", $"{Environment.OSVersion.VersionString} · {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}"),
		Cards.LinkRow("\uE943", "Open-source licenses", LegalWindows.ShowLicenses),
		Cards.LinkRow(LegalDocs.Glyph(LegalDoc.Terms), LegalDocs.Title(LegalDoc.Terms), () => LegalWindows.ShowDoc(LegalDoc.Terms)),
		Cards.LinkRow(LegalDocs.Glyph(LegalDoc.Privacy), LegalDocs.Title(LegalDoc.Privacy), () => LegalWindows.ShowDoc(LegalDoc.Privacy)),
		Cards.LinkRow("\uE774", "seldaria.in", () => Shell.OpenUrl(_model.Api.WebOrigin.ToString()), trailingGlyph: "\uE8A7"),
		Cards.LinkRow("\uE8A5", "Open the log folder", () => Shell.OpenFile(AppPaths.Logs), detail: "Useful when you contact support."));
}
