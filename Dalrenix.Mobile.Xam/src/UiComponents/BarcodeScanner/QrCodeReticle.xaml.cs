/*
 * A view that keeps its inner grid square at 90% of its smaller side, recalculated whenever height
 * or width changes, and exposes a bindable reticle colour that defaults to white.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Dalrenix.Mobile.Xam.UiComponents.BarcodeScanner
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class QrCodeReticle : ContentView
  {
    public QrCodeReticle()
    {
      InitializeComponent();
      // Binding to itself lets the XAML bind straight to ReticleColor.
      this.BindingContext = this;
      this.PropertyChanged += QrCodeReticle_PropertyChanged;
    }

    private void QrCodeReticle_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (HeightProperty.PropertyName.Equals(e.PropertyName)
        || WidthProperty.PropertyName.Equals(e.PropertyName))
      {
        // For example, a 400×300 view gives a side of 300 × 0.9 = 270.
        double squareSide = Math.Min(this.Height, this.Width) * 0.9;
        ReticleGrid.HeightRequest = squareSide;
        ReticleGrid.WidthRequest = squareSide;
      }
    }

    public static readonly BindableProperty ReticleColorProperty = BindableProperty.Create(
      "ReticleColor",
      typeof(Color),
      typeof(QrCodeReticle),
      Color.White,
      BindingMode.OneWay);
    public Color ReticleColor
    {
      get
      {
        return (Color)GetValue(ReticleColorProperty);
      }
      set
      {
        SetValue(ReticleColorProperty, value);
      }
    }
  }
}
