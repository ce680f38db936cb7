// Stand-in for ZXing.Net.Mobile's scanning options and camera resolution (ZXing.Mobile namespace).
using System.Collections.Generic;

namespace ZXing.Mobile
{
	public delegate CameraResolution CameraResolutionSelectorDelegate(List<CameraResolution> availableResolutions);

	public class CameraResolution
	{
		public int Width { get; set; }
		public int Height { get; set; }
	}

	public class MobileBarcodeScanningOptions
	{
		public bool? TryHarder { get; set; }
		public bool? TryInverted { get; set; }
		public bool? AutoRotate { get; set; }
		public bool UseFrontCameraIfAvailable { get; set; }
		public bool UseNativeScanning { get; set; }
		public CameraResolutionSelectorDelegate CameraResolutionSelector { get; set; }
		/// <summary>Formats the decoder looks for; null or empty means all.</summary>
		public List<BarcodeFormat> PossibleFormats { get; set; }
	}
}
