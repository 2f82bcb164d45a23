using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Core.UI;

public partial class LoginWindow : Window
{
	private Storyboard _spin;

	/// <summary>
	/// Set only after a valid check has saved the credentials; callers read it after the window
	/// closes.
	/// </summary>
	public bool IsActivated { get; private set; }

	public LoginWindow()
	{
		InitializeComponent();
	}

	private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ChangedButton == MouseButton.Left)
		{
			DragMove();
		}
	}

	private void BtnClose_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private void BtnToggleKey_Click(object sender, RoutedEventArgs e)
	{
		if (TxtKey.Visibility == Visibility.Visible)
		{
			// Copy the key across before swapping boxes so the plain and masked fields hold the
			// same text.
			TxtKeyVisible.Text = TxtKey.Password;
			TxtKey.Visibility = Visibility.Collapsed;
			TxtKeyVisible.Visibility = Visibility.Visible;
			TxtKeyVisible.CaretIndex = TxtKeyVisible.Text.Length;
		}
		else
		{
			TxtKey.Password = TxtKeyVisible.Text;
			TxtKeyVisible.Visibility = Visibility.Collapsed;
			TxtKey.Visibility = Visibility.Visible;
		}
	}

	private void BtnEmailSupport_Click(object sender, RoutedEventArgs e)
	{
		string text = (TxtUsername.Text ?? "").Trim();
		// Both parts are escaped so spaces and line breaks survive in the mailto link; the key is
		// left out on purpose.
		OpenUrl("mailto:info@pelverio.example?subject=" + Uri.EscapeDataString("VELMETIX Tools - Activation help") + "&body=" + Uri.EscapeDataString("Username: " + text + "\r\n(Please do NOT include your license key.)"));
	}

	private void BtnNeedKey_Click(object sender, RoutedEventArgs e)
	{
		OpenUrl("https://pelverio.example/signup?source=RevitActivation");
	}

	private static void OpenUrl(string url)
	{
		try
		{
			Process.Start(new ProcessStartInfo(url)
			{
				UseShellExecute = true
			});
		}
		catch
		{
		}
	}

	private async void BtnLogin_Click(object sender, RoutedEventArgs e)
	{
		string username = TxtUsername.Text.Trim();
		// Read from whichever box is visible, since only that one holds the latest edits.
		string key = ((TxtKey.Visibility == Visibility.Visible) ? TxtKey.Password.Trim() : TxtKeyVisible.Text.Trim());
		if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(key))
		{
			TxtStatus.Text = "Please fill in all fields.";
			return;
		}
		// Disable the button so a second click can't start a parallel check.
		BtnLogin.IsEnabled = false;
		TxtStatus.Text = "";
		StartSpin();
		LicenseChecker.Status status;
		try
		{
			status = await LicenseChecker.CheckAsync(key, username);
		}
		catch (Exception ex)
		{
			try
			{
				PilotLog.Warn("[License] Activation check threw: " + ex);
			}
			catch
			{
			}
			// Any exception counts as an unreachable server, so the user sees the connection
			// message.
			status = LicenseChecker.Status.Unreachable;
		}
		if (status == LicenseChecker.Status.Valid)
		{
			ShowSuccessState();
			// A short pause lets the "Activated" state be seen before the window closes.
			await Task.Delay(650);
			// Credentials are saved only after a Valid result; failed attempts never overwrite the
			// stored licence.
			LicenseManager.SaveCredentials(username, key);
			IsActivated = true;
			Close();
			return;
		}
		StopSpinToIdle();
		// Re-enable only on failure; on success the window closes instead.
		BtnLogin.IsEnabled = true;
		switch (status)
		{
		case LicenseChecker.Status.Unreachable:
			TxtStatus.Text = "Could not reach the activation server. Please check your internet connection and try again.";
			break;
		case LicenseChecker.Status.UsernameMismatch:
			TxtStatus.Text = "That username doesn't match this license key. Use the username you chose at sign-up.";
			break;
		default:
			TxtStatus.Text = "Invalid license key. Please contact your provider.";
			break;
		}
	}

	private void StartSpin()
	{
		if (_spin == null)
		{
			// Look up the storyboard on first use and reuse it, so Stop can act on the same
			// instance.
			_spin = (Storyboard)FindResource("SpinStory");
		}
		BtnText.Visibility = Visibility.Collapsed;
		BtnDone.Visibility = Visibility.Collapsed;
		BtnBusy.Visibility = Visibility.Visible;
		// isControllable must be true, or the later Stop(this) calls have no effect.
		_spin.Begin(this, isControllable: true);
	}

	private void StopSpinToIdle()
	{
		if (_spin != null)
		{
			_spin.Stop(this);
		}
		BtnBusy.Visibility = Visibility.Collapsed;
		BtnDone.Visibility = Visibility.Collapsed;
		BtnText.Visibility = Visibility.Visible;
	}

	private void ShowSuccessState()
	{
		if (_spin != null)
		{
			_spin.Stop(this);
		}
		BtnBusy.Visibility = Visibility.Collapsed;
		BtnText.Visibility = Visibility.Collapsed;
		BtnDone.Visibility = Visibility.Visible;
	}
}
