/*
 * Edits a geographic point as two numeric text boxes, latitude and longitude, plus a button that
 * fills both from the device's current location. The raw box text is shaped into a "POINT
 * (longitude latitude)" well-known-text string for validation. CurrentValue returns the same shape
 * after database formatting, and its setter parses a stored value back into the boxes. Typing in
 * either box reaches ValueChanged through Entry_PropertyChanged. Code that writes both boxes
 * brackets the writes with StartCompoundValueChange and CompleteCompoundValueChange, and
 * HandleValueChanged recolors both boxes by validity.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
  internal class GeoCoordinateEntityViewModel : AbstractEntityViewModel<GeoCoordinate>
  {
    /// <summary>
    /// Static, so every instance shares one image source for the location button.
    /// </summary>
    private static readonly FileImageSource _currentLocationImage = new FileImageSource { File = "CurrentLocationIcon.png" };

    private readonly Guid                  _assetId;
    private readonly BusyIndicator         _busyIndicator;
    private readonly View                  _entryLayout;
    private readonly Entry                 _latitudeEntry;
    private readonly Entry                 _longitudeEntry;
    private readonly Button                _currentLocationButton;

    public GeoCoordinateEntityViewModel (
      AbstractEntityAdapter<GeoCoordinate> adapter,
      Guid                                 assetId,
      IEntityValidator                     validator,
      BusyIndicator                        busyIndicator)
      : base(adapter, validator, DefaultColumnWidth)
    {
      _assetId = assetId;
      _busyIndicator = busyIndicator;

      _latitudeEntry = CreateEntry();
      _longitudeEntry = CreateEntry();
      _currentLocationButton = CreateIconButton(_currentLocationImage);
      _currentLocationButton.Clicked += CurrentLocationButton_Clicked;

      // Five columns in order: latitude box, °N label, longitude box, °E label, button. The two
      // Star columns split the leftover width equally between the boxes, and the Auto columns take
      // only what their content needs.
      var grid = new Grid()
      {
        RowDefinitions =
        {
          new RowDefinition { Height = GridLength.Auto }
        },
        ColumnDefinitions =
        {
          new ColumnDefinition { Width = GridLength.Star },
          new ColumnDefinition { Width = GridLength.Auto },
          new ColumnDefinition { Width = GridLength.Star },
          new ColumnDefinition { Width = GridLength.Auto },
          new ColumnDefinition { Width = GridLength.Auto }
        },
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.Center
      };

      Label label1 = CreateUnitLabel("°N");
      Label label2 = CreateUnitLabel("°E");

      grid.Children.Add(_latitudeEntry);
      grid.Children.Add(label1);
      grid.Children.Add(_longitudeEntry);
      grid.Children.Add(label2);
      grid.Children.Add(_currentLocationButton);

      _entryLayout = grid;

      // Children added without a column all sit in column 0, so without these calls all five views
      // would overlap in the first column.
      Grid.SetColumn(_latitudeEntry, 0);
      Grid.SetColumn(label1, 1);
      Grid.SetColumn(_longitudeEntry, 2);
      Grid.SetColumn(label2, 3);
      Grid.SetColumn(_currentLocationButton, 4);

      _latitudeEntry.PropertyChanged += Entry_PropertyChanged;
      _longitudeEntry.PropertyChanged += Entry_PropertyChanged;

      SetValueEntry(_entryLayout);

      // Fills both boxes from the adapter's stored string through the CurrentValue setter below.
      CurrentValue = adapter.Value;

      // With a null stored value both boxes are empty, so HasRawValue is false and Validate hands
      // the validator a null string.
      if (adapter.Value == null)
      {
        RefreshIsValid();
      }
    }

    /// <summary>
    /// Either box having text counts as raw input, so a half-filled pair still goes through
    /// validation instead of counting as empty.
    /// </summary>
    public override bool HasRawValue ()
    {
      return !string.IsNullOrEmpty(_latitudeEntry.Text) || !string.IsNullOrEmpty(_longitudeEntry.Text);
    }

    protected override bool Validate (out string errorMessage)
    {
      // Longitude comes first, as the point syntax expects. Example: latitude "45.5" and longitude
      // "-122.6" give "POINT (-122.6 45.5)". With only latitude filled, this gives "POINT (
      // 45.5)", and the validator decides on that string.
      string wkt = HasRawValue() ? $"POINT ({_longitudeEntry.Text ?? ""} {_latitudeEntry.Text ?? ""})" : null;

      return _validator.ValidateWellKnownText(wkt, out errorMessage);
    }

    protected override void HandleValueChanged ()
    {
      base.HandleValueChanged();

      // Uses dynamic resource keys rather than fixed colors, so the color follows the current
      // theme's value for each key.
      _latitudeEntry.SetDynamicResource(Entry.TextColorProperty, IsValid ? "TextColor" : "ErrorColor");
      _longitudeEntry.SetDynamicResource(Entry.TextColorProperty, IsValid ? "TextColor" : "ErrorColor");
    }

    private Entry CreateEntry ()
    {
      var result = new SubmittableEntry()
      {
        Keyboard = Keyboard.Numeric,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.Center,
        ReturnKeyType = SubmittableEntry.ReturnKeyTypes.Done,
        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry))
      };

      result.SetDynamicResource(VisualElement.BackgroundColorProperty, "InputBackgroundColor");

      return result;
    }

    /// <summary>
    /// Runs in order: a confirmation dialog, then a permission check, then a location fetch with
    /// the busy indicator on, then a write into the boxes. Declining either of the first two steps
    /// returns before anything changes.
    /// </summary>
    private async void CurrentLocationButton_Clicked (object sender, EventArgs e)
    {
      Page mainPage = Application.Current.MainPage;

      bool answer = await mainPage.DisplayAlert("Update Location", "Would you like to update the asset's location with your current location?", "Yes", "No");

      if (!answer)
      {
        return;
      }

      answer = await RuntimePermissionsChecker.VerifyLocationPermissions();

      if (!answer)
      {
        await mainPage.DisplayAlert("Location Permission Denied", "Dalrenix will need permission to obtain your device's current location. Please verify that you have location access enabled for Dalrenix in your device settings.", "OK");
        return;
      }

      // The busy flag goes on only after both dialogs, and the finally block clears it on every
      // exit from the try, including the early return on failure.
      _busyIndicator.IsBusy = true;

      try
      {
        Location currentLocation = null;

        // Any exception from the location request leaves currentLocation null, so it takes the
        // same path as a null result and shows the failure dialog.
        try
        {
          currentLocation = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));
        }
        catch (Exception)
        {
          // Ignore all exceptions
        }

        if (currentLocation == null)
        {
          await mainPage.DisplayAlert("Location Failure", "Dalrenix is unable to get your location. Please verify you have enabled the location setting on your device.", "OK");
          return;
        }

        StartCompoundValueChange();

        // Location coordinates are doubles, so DoubleUtil formats them here, while the
        // CurrentValue setter formats decimals with DecimalUtil. Each Text assignment still fires
        // Entry_PropertyChanged.
        _latitudeEntry.Text = DoubleUtil.FormatForUi(currentLocation.Latitude);
        _longitudeEntry.Text = DoubleUtil.FormatForUi(currentLocation.Longitude);

        CompleteCompoundValueChange();
      }
      finally
      {
        _busyIndicator.IsBusy = false;
      }
    }

    /// <summary>
    /// PropertyChanged fires for every bindable property of the entry, so only Text changes go on
    /// to ValueChanged.
    /// </summary>
    private void Entry_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (Entry.TextProperty.PropertyName.Equals(e.PropertyName))
      {
        ValueChanged();
      }
    }

    public override string CurrentValue
    {
      get
      {
        // Unlike Validate, which uses the raw text, the getter returns null unless both
        // database-formatted parts are non-empty. A half-filled pair therefore reads as no value.
        string latitude  = DecimalUtil.FormatForDb(_latitudeEntry.Text);
        string longitude = DecimalUtil.FormatForDb(_longitudeEntry.Text);

        return !string.IsNullOrEmpty(latitude) && !string.IsNullOrEmpty(longitude) ? $"POINT ({longitude} {latitude})" : null;
      }

      set
      {
        StartCompoundValueChange();

        // The result may be null, for example for a null value; both boxes then get
        // DecimalUtil.FormatForUi(null).
        GeoCoordinate geoCoordinate = GeoCoordinateUtil.ParseFromDb(value);

        _latitudeEntry.Text  = DecimalUtil.FormatForUi(geoCoordinate?.Latitude);
        _longitudeEntry.Text = DecimalUtil.FormatForUi(geoCoordinate?.Longitude);

        CompleteCompoundValueChange();
      }
    }
  }
}
