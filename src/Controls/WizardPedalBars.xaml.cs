/*
 * Shows pedal positions as three bars and dims the pedal groups that are not in use.
 */
namespace AC.Launcher.Controls {
	using System.Windows.Controls;

	public partial class WizardPedalBars : UserControl {
		public WizardPedalBars () {
			InitializeComponent();
		}

		public void SetThrottle (double value) {
			// Input is clamped to 0..1 and scaled to at most 196 of height: 1.4 becomes a 196 bar,
			// and 0.25 gives 49.
			if (value < 0) value = 0;
			if (value > 1) value = 1;
			BarThrottle.Height = 196 * value;
		}

		public void SetBrake (double value) {
			if (value < 0) value = 0;
			if (value > 1) value = 1;
			BarBrake.Height = 196 * value;
		}

		public void SetClutch (double value) {
			if (value < 0) value = 0;
			if (value > 1) value = 1;
			BarClutch.Height = 196 * value;
		}

		public void SetPedal (Pedal p, bool enable = true) {
			switch (p) {
			case Pedal.Throttle:
				GroupThrottle.Opacity = enable ? 1 : 0.5;
				break;
			case Pedal.Brake:
				GroupBrake.Opacity = enable ? 1 : 0.5;
				break;
			case Pedal.Clutch:
				GroupClutch.Opacity = enable ? 1 : 0.5;
				break;
			// All sets the three groups at once, and a disabled group drops to half opacity.
			case Pedal.All:
				GroupThrottle.Opacity = enable ? 1 : 0.5;
				GroupBrake.Opacity = enable ? 1 : 0.5;
				GroupClutch.Opacity = enable ? 1 : 0.5;
				break;
			}
		}
	}
}
