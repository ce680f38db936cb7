/*
 * Reads and writes app settings through Xamarin.Essentials Preferences, and falls back to a
 * default when no value is stored. ServiceUrl and FirstAppRun use fixed keys shared by everyone,
 * and every other setting appends the current user's id to its key, so each user keeps separate
 * values. Guid and enum settings are stored as strings and parsed back, and a missing or
 * unparseable value gives the default. Several defaults are themselves read from stored settings
 * once, when the static fields are initialized. Because static initializers run in declaration
 * order, the fields they depend on must stay declared above them.
 */
using System;

using Xamarin.Essentials;

namespace Dalrenix.Mobile.Xam.Services
{
    public static class SettingsService
    {
        /// <summary>
        /// ServiceUrl returns null until a value has been set.
        /// </summary>
        private static readonly string ServiceUrlDefault = null;
        private const string ServiceUrlKey = "ServiceUrl_Key";
        public static string ServiceUrl
        {
            get => GetSetting(ServiceUrlKey, ServiceUrlDefault);
            set => Preferences.Set(ServiceUrlKey, value);
        }

        /// <summary>
        /// FirstAppRun stays true until something stores false under its shared key.
        /// </summary>
        private static readonly bool FirstAppRunDefault = true;
        private const string FirstAppRunKey = "FirstAppRun_key";
        public static bool FirstAppRun
        {
            get => GetSetting(FirstAppRunKey, FirstAppRunDefault);
            set => Preferences.Set(FirstAppRunKey, value);
        }

        private static readonly bool ResetSyncRequiredDefault = false;
        private const string ResetSyncRequiredKey = "ResetSyncRequired_key";
        public static bool ResetSyncRequired
        {
            // The key is built again on every get, so after the user changes, this reads that
            // user's value.
            get => GetSetting(GetUserSpecificKey(ResetSyncRequiredKey), ResetSyncRequiredDefault);
            set => Preferences.Set(GetUserSpecificKey(ResetSyncRequiredKey), value);
        }

        private static readonly Guid? LastAssetViewedDefault = null;
        private const string LastAssetViewedKey = "LastAssetViewed_key";
        public static Guid? LastAssetViewed
        {
            get => GetSetting(GetUserSpecificKey(LastAssetViewedKey), LastAssetViewedDefault);
            // The Guid is stored as text, and the getter parses it back through the Guid overload
            // of GetSetting.
            set => Preferences.Set(GetUserSpecificKey(LastAssetViewedKey), value?.ToString());
        }

        private static readonly bool SaveMeasurementLocationsDefault = false;
        private const string SaveMeasurementLocationsKey = "SaveLocationWithMeasurements_key";
        public static bool SaveMeasurementLocations
        {
            get => GetSetting(GetUserSpecificKey(SaveMeasurementLocationsKey), SaveMeasurementLocationsDefault);
            set => Preferences.Set(GetUserSpecificKey(SaveMeasurementLocationsKey), value);
        }

        /// <summary>
        /// This is evaluated once, during static initialization, from the measurement-locations
        /// setting of whichever user is current then. Later changes to that setting do not change
        /// this default.
        /// </summary>
        private static readonly bool SaveFormLocationsDefault = SaveEntityLocations;
        private const string SaveFormLocationsKey = "SaveLocationWithForms_key";
        public static bool SaveFormLocations
        {
            get => GetSetting(GetUserSpecificKey(SaveFormLocationsKey), SaveFormLocationsDefault);
            set => Preferences.Set(GetUserSpecificKey(SaveFormLocationsKey), value);
        }

        /// <summary>
        /// This must stay declared above the MaxNumberOf...Default fields that read it. Otherwise
        /// they would run before it is set and could get 0 instead of 5.
        /// </summary>
        private static readonly int MaxNumberOfDataRecordsDefault = 5;
        private const string MaxNumberOfDataRecordsKey = "MaxNumberOfDataRecords_key";
        /// <summary>
        /// It has no setter, so it yields 5 unless the per-user key was stored some other way.
        /// </summary>
        private static int MaxNumberOfDataRecords => GetSetting(GetUserSpecificKey(MaxNumberOfDataRecordsKey), MaxNumberOfDataRecordsDefault);

        /// <summary>
        /// This is copied once at static initialization. Later changes to the data-records setting
        /// do not reach this default.
        /// </summary>
        private static readonly int MaxNumberOfMeasurementsDefault = MaxNumberOfDataRecords;
        private const string MaxNumberOfMeasurementsKey = "MaxNumberOfMeasurements_key";
        public static int MaxNumberOfMeasurements
        {
            get => GetSetting(GetUserSpecificKey(MaxNumberOfMeasurementsKey), MaxNumberOfMeasurementsDefault);
            set => Preferences.Set(GetUserSpecificKey(MaxNumberOfMeasurementsKey), value);
        }

        private static readonly int MaxNumberOfFormsDefault = MaxNumberOfDataRecords;
        private const string MaxNumberOfFormsKey = "MaxNumberOfForms_key";
        public static int MaxNumberOfForms
        {
            get => GetSetting(GetUserSpecificKey(MaxNumberOfFormsKey), MaxNumberOfFormsDefault);
            set => Preferences.Set(GetUserSpecificKey(MaxNumberOfFormsKey), value);
        }

        private static readonly int MaxNumberOfTasksDefault = MaxNumberOfDataRecords;
        private const string MaxNumberOfTasksKey = "MaxNumberOfTasks_key";
        public static int MaxNumberOfTasks
        {
            get => GetSetting(GetUserSpecificKey(MaxNumberOfTasksKey), MaxNumberOfTasksDefault);
            set => Preferences.Set(GetUserSpecificKey(MaxNumberOfTasksKey), value);
        }

        private static readonly int MaxNumberOfNotesDefault = MaxNumberOfDataRecords;
        private const string MaxNumberOfNotesKey = "MaxNumberOfNotes_key";
        public static int MaxNumberOfNotes
        {
            get => GetSetting(GetUserSpecificKey(MaxNumberOfNotesKey), MaxNumberOfNotesDefault);
            set => Preferences.Set(GetUserSpecificKey(MaxNumberOfNotesKey), value);
        }

        private static readonly int MaxNumberOfAttachmentsDefault = MaxNumberOfDataRecords;
        private const string MaxNumberOfAttachmentsKey = "MaxNumberOfAttachments_key";
        public static int MaxNumberOfAttachments
        {
            get => GetSetting(GetUserSpecificKey(MaxNumberOfAttachmentsKey), MaxNumberOfAttachmentsDefault);
            set => Preferences.Set(GetUserSpecificKey(MaxNumberOfAttachmentsKey), value);
        }

        private static readonly int MaxNumberOfLocationSearchResultsDefault = 20;
        private const string MaxNumberOfLocationSearchResultsKey = "MaxNumberOfLocationSearchResults_key";
        public static int MaxNumberOfLocationSearchResults
        {
            get => GetSetting(GetUserSpecificKey(MaxNumberOfLocationSearchResultsKey), MaxNumberOfLocationSearchResultsDefault);
            set => Preferences.Set(GetUserSpecificKey(MaxNumberOfLocationSearchResultsKey), value);
        }

        private static readonly AutoSyncOption AutoSyncOptionDefault = AutoSyncOption.WifiAndCellular;
        private const string AutoSyncOptionKey = "AutoSyncOption_key";
        public static AutoSyncOption AutoSyncOption
        {
            // The enum is stored by name. Enum.TryParse fills in the TryParse delegate with T
            // inferred as AutoSyncOption, and a stored string it cannot parse gives
            // WifiAndCellular.
            get => GetSetting(GetUserSpecificKey(AutoSyncOptionKey), AutoSyncOptionDefault, Enum.TryParse);
            set => Preferences.Set(GetUserSpecificKey(AutoSyncOptionKey), value.ToString());
        }

        private static readonly DistanceDisplayUnit DistanceDisplayUnitDefault = DistanceDisplayUnit.Feet;
        private const string DistanceDisplayUnitKey = "DistanceDisplayUnit_key";
        public static DistanceDisplayUnit DistanceDisplayUnit
        {
            get => GetSetting(GetUserSpecificKey(DistanceDisplayUnitKey), DistanceDisplayUnitDefault, Enum.TryParse);
            set => Preferences.Set(GetUserSpecificKey(DistanceDisplayUnitKey), value.ToString());
        }

        private static readonly int MaxAttachmentsCacheSizeDefault = 250;
        private const string MaxAttachmentsCacheSizeKey = "MaxAttachmentsCacheSize_key";
        /// <summary>
        /// The property name ends in Mb but the key does not, so renaming the key would lose values
        /// that are already stored.
        /// </summary>
        public static int MaxAttachmentsCacheSizeMb
        {
            get => GetSetting(GetUserSpecificKey(MaxAttachmentsCacheSizeKey), MaxAttachmentsCacheSizeDefault);
            set => Preferences.Set(GetUserSpecificKey(MaxAttachmentsCacheSizeKey), value);
        }

        private static readonly int CameraResolutionDefault = 100;
        private const string CameraResolutionKey = "CameraResolution_key";
        public static int CameraResolution
        {
            get => GetSetting(GetUserSpecificKey(CameraResolutionKey), CameraResolutionDefault);
            set => Preferences.Set(GetUserSpecificKey(CameraResolutionKey), value);
        }

        private static readonly int CameraCompressionDefault = 92;
        private const string CameraCompressionKey = "CameraCompression_key";
        public static int CameraCompression
        {
            get => GetSetting(GetUserSpecificKey(CameraCompressionKey), CameraCompressionDefault);
            set => Preferences.Set(GetUserSpecificKey(CameraCompressionKey), value);
        }

        /// <summary>
        /// This reads the same key and default as SaveMeasurementLocations, so it always returns
        /// the same value. It exists so the SaveFormLocations default can be set from it.
        /// </summary>
        private static bool SaveEntityLocations => GetSetting(GetUserSpecificKey(SaveMeasurementLocationsKey), SaveMeasurementLocationsDefault);

        /// <summary>
        /// For example, "CameraResolution_key" followed by the user id's text. This needs
        /// UserService.Instance to be available whenever a per-user setting is read or written,
        /// including during static initialization.
        /// </summary>
        private static string GetUserSpecificKey(string key)
        {
            return key + UserService.Instance.UserId.ToString();
        }

        /// <summary>
        /// C# picks one of these overloads from the type of the default, which picks the matching
        /// typed Preferences.Get.
        /// </summary>
        private static string GetSetting(string key, string defaultValue)
        {
            return Preferences.Get(key, defaultValue);
        }

        private static bool GetSetting(string key, bool defaultValue)
        {
            return Preferences.Get(key, defaultValue);
        }

        private static int GetSetting(string key, int defaultValue)
        {
            return Preferences.Get(key, defaultValue);
        }

        private static Guid? GetSetting(string key, Guid? defaultValue)
        {
            // A null default means a missing key reads as null, so it can be told apart from a
            // stored value.
            var settingString = Preferences.Get(key, (string)null);
            if (settingString != null && Guid.TryParse(settingString, out var guidSetting))
                return guidSetting;
            return defaultValue;
        }

        private delegate bool TryParse<T>(string s, out T result);
        /// <summary>
        /// This serves any type that can be parsed from a string. When the key is missing, or when
        /// tryParse returns false, it returns defaultValue.
        /// </summary>
        private static T GetSetting<T>(string key, T defaultValue, TryParse<T> tryParse)
        {
            var settingString = Preferences.Get(key, (string)null);
            if (settingString != null && tryParse(settingString, out var resultSetting))
                return resultSetting;
            return defaultValue;
        }
    }
}
