// Stand-in for ZXing.Net.Mobile.Forms.ZXingScannerView. The camera is the device's: when scanning
// starts it offers its resolutions (CameraResolutions) to the options' selector, and what it sees
// and decodes is handed in through RaiseScanResult.
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
	public class ZXingScannerView : View
	{
		public delegate void ScanResultDelegate(Result result);

		public event ScanResultDelegate OnScanResult;

		/// <summary>The resolutions the device's camera offers.</summary>
		public static List<CameraResolution> CameraResolutions { get; set; } = new List<CameraResolution>
		{
			new CameraResolution { Width = 1920, Height = 1080 },
			new CameraResolution { Width = 1280, Height = 720 },
			new CameraResolution { Width = 640, Height = 480 },
		};

		/// <summary>The resolution the camera was opened with.</summary>
		public CameraResolution SelectedCameraResolution { get; private set; }

		bool _isScanning;
		public bool IsScanning
		{
			get => _isScanning;
			set
			{
				if (value && !_isScanning)
					SelectedCameraResolution = Options?.CameraResolutionSelector?.Invoke(new List<CameraResolution>(CameraResolutions));
				_isScanning = value;
			}
		}

		public bool IsAnalyzing { get; set; } = true;

		public MobileBarcodeScanningOptions Options { get; set; } = new MobileBarcodeScanningOptions();

		/// <summary>The camera saw and decoded a barcode: raised while scanning and analyzing, for the formats looked for.</summary>
		public void RaiseScanResult(Result result)
		{
			var formats = Options?.PossibleFormats;
			if (!IsScanning || !IsAnalyzing || (result != null && formats != null && formats.Count > 0 && !formats.Contains(result.BarcodeFormat)))
				return;
			OnScanResult?.Invoke(result);
		}
	}
}
