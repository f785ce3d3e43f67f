/*
 * Handles the My AC button by loading the theme's remote page and later swapping the splash for
 * the dock panel. It also reads the UI sound volume from the audio ini and plays theme wave files
 * through one shared MediaPlayer.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AC.Launcher.Utility;

namespace AC.Launcher
{
	/// <summary>
	/// The "My AC" splash button and the theme's UI sounds (ac://setvolume, ac://playsound).
	/// </summary>
	public partial class MainWindow
	{
		public MediaPlayer Soundplayer = new MediaPlayer();

		private void BtnMyAcMouseDown(object sender, MouseButtonEventArgs e)
		{
			_displayhandler = MyAcLoaded;
			LoadUrl("file://" + AppFolder.DefaultThemesDir.Replace("\\", "/") + "remote/index.html");
		}

		private Double getvolumeUI()
		{

			// Get volume
			var audioIni = new IniFile(AppIniFile.Get("audio"));
			var volumeText = audioIni.IniReadValue("LEVELS", "UISOUNDS");
			var volume = 0.5;

			// TryParse sets volume to 0 when it fails, so the 0.5 default has to be assigned
			// again.
			if (!double.TryParse(volumeText, out volume))
			{
				volume = 0.5;
			}

			return volume;
		}

		private void MyAcLoaded()
		{
			// Invoke runs the visibility change on the UI thread and blocks until it is done, so
			// this method can be called from any thread.
			Dispatcher.Invoke(DispatcherPriority.Normal,
				new Action(() =>
				{
					_mainSplash.Visibility = Visibility.Hidden;
					dockPanel.Visibility = Visibility.Visible;
				}));

		}

		private void Playsound(string sound)
		{
			var soundPath = AppFolder.DefaultThemesDir + @"default\audio\" + sound + ".wav";
			// A missing wave file is skipped silently. Opening a new file in the shared player
			// replaces a sound that is still playing.
			if (File.Exists(soundPath))
			{
				Soundplayer.Open(new Uri(soundPath, UriKind.Absolute));
				Soundplayer.Play();
			}
		}
	}
}
