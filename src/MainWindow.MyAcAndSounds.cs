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
	/// What the window takes from its other version: the "My AC" splash button and the theme's UI
	/// sounds (ac://setvolume, ac://playsound).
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
			var t = new IniFile(AppIniFile.Get("audio"));
			var vls = t.IniReadValue("LEVELS", "UISOUNDS");
			var val = 0.5;

			var s = double.TryParse(vls, out val);


			if (!s)
			{
				val = 0.5;
			}

			return val;
		}

		private void MyAcLoaded()
		{
			Dispatcher.Invoke(DispatcherPriority.Normal,
				new Action(() =>
				{
					_mainSplash.Visibility = Visibility.Hidden;
					dockPanel.Visibility = Visibility.Visible;
				}));

		}

		private void Playsound(string sound)
		{
			var sp = AppFolder.DefaultThemesDir + @"default\audio\" + sound + ".wav";
			if (File.Exists(sp))
			{
				var u = new Uri(sp, UriKind.Absolute);
				Soundplayer.Open(u);
				Soundplayer.Play();
			}
		}
	}
}
