using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using PelveRio.AcadConnector.Core;
using PelveRio.AcadConnector.Licensing;
using LicenseManager = PelveRio.Core.Infrastructure.LicenseManager;
using PelveRio.Common.UI;

namespace PelveRio.AcadConnector.UI;

public partial class InfoWindow : Window, IComponentConnector
{
	public InfoWindow()
	{
		InitializeComponent();
		LoadVersionAndYear();
		LoadLicenseInfo();
	}

	private void LoadVersionAndYear()
	{
		try
		{
			Version version = typeof(InfoWindow).Assembly.GetName().Version;
			TxtVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
		}
		catch
		{
			TxtVersion.Text = "v" + ConnectorHost.Version;
		}
		RunCopyright.Text = "© " + DateTime.Now.Year + " VELMETIX Tools";
	}

	private void LoadLicenseInfo()
	{
		// Activation comes from LicenseGate, but the user and key come from saved credentials. If
		// no user is saved, the active card just says Licensed.
		bool isActivated = LicenseGate.IsActivated;
		string savedUser = LicenseManager.GetSavedUser();
		string savedKey = LicenseManager.GetSavedKey();
		if (isActivated)
		{
			string maskedKey = MaskKey(savedKey);
			SetLicenseState(string.IsNullOrEmpty(savedUser) ? "Licensed" : ("Licensed to: " + savedUser), "Your license is active", "ACTIVE", Color.FromRgb(22, 163, 74), Color.FromRgb(220, 252, 231));
			// Each named control is null-checked before use. The activated branch returns early,
			// so the unlicensed settings below never overwrite it.
			if (TxtLicenseKey != null)
			{
				TxtLicenseKey.Text = maskedKey ?? string.Empty;
				TxtLicenseKey.Visibility = (string.IsNullOrEmpty(maskedKey) ? Visibility.Collapsed : Visibility.Visible);
			}
			if (BtnActivate != null)
			{
				BtnActivate.Visibility = Visibility.Collapsed;
			}
			if (BtnSignOut != null)
			{
				BtnSignOut.Visibility = Visibility.Visible;
			}
			return;
		}
		SetLicenseState("Unlicensed", "Enter your license key to activate", "INACTIVE", Color.FromRgb(220, 38, 38), Color.FromRgb(254, 226, 226));
		if (TxtLicenseKey != null)
		{
			TxtLicenseKey.Text = string.Empty;
			TxtLicenseKey.Visibility = Visibility.Collapsed;
		}
		if (BtnActivate != null)
		{
			BtnActivate.Visibility = Visibility.Visible;
		}
		if (BtnSignOut != null)
		{
			BtnSignOut.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Null, empty or whitespace-only keys return null, which hides the key line. Keys of 8
	/// characters or fewer become all bullets. Longer ones keep the first 3 and last 4 characters,
	/// so ABCD1234EFGH shows as ABC-…-EFGH.
	/// </summary>
	private static string MaskKey(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return null;
		}
		string text = key.Trim();
		if (text.Length == 0)
		{
			return null;
		}
		if (text.Length <= 8)
		{
			return new string('•', text.Length);
		}
		return text.Substring(0, 3) + "-…-" + text.Substring(text.Length - 4);
	}

	private void BtnActivate_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			// If activation throws, the failure is only logged and the card keeps its previous
			// state. Errors raised while logging are swallowed too.
			LicenseGate.EnsureActivated();
			LoadLicenseInfo();
		}
		catch (Exception ex)
		{
			try
			{
				PocLog.Warn("[About] Activate failed: " + ex.Message);
			}
			catch
			{
			}
		}
	}

	private void BtnSignOut_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			if (VelmetixConfirmDialog.Show("Sign Out", "Sign out of VELMETIX Tools?", "Your saved license will be cleared on this machine. You'll need to enter your license key again to use the tools.", "Sign Out", "Cancel", VelmetixConfirmIntent.Warning, new WindowInteropHelper(this).Handle))
			{
				// Sign-out runs only after the user confirms in a dialog owned by this window's
				// handle. The card is then reloaded to show the unlicensed state.
				LicenseGate.SignOut();
				LoadLicenseInfo();
			}
		}
		catch (Exception ex)
		{
			try
			{
				PocLog.Warn("[About] Sign out failed: " + ex.Message);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// The accent colour drives the badge text and the status dot. The second, lighter colour fills
	/// the badge background.
	/// </summary>
	private void SetLicenseState(string user, string status, string badgeText, Color accentColor, Color badgeBg)
	{
		SolidColorBrush brush = new SolidColorBrush(accentColor);
		SolidColorBrush brush2 = new SolidColorBrush(badgeBg);
		TxtLicenseUser.Text = user;
		TxtLicenseStatus.Text = status;
		TxtLicenseBadge.Text = badgeText;
		TxtLicenseBadge.Foreground = brush;
		LicenseDot.Fill = brush;
		LicenseBadge.Background = brush2;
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

	private void BtnWebsite_Click(object sender, RoutedEventArgs e)
	{
		OpenUrl("https://vendor.example");
	}

	private void BtnEmail_Click(object sender, RoutedEventArgs e)
	{
		OpenUrl("mailto:info@vendor.example");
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
}
