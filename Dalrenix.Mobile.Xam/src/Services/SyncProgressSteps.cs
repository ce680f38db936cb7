/*
 * Names the stages of a sync for progress reporting, with uploads listed before the configuration
 * wipe and the downloads. The underlying values count up from zero in declaration order.
 */
namespace Dalrenix.Mobile.Xam.Services
{
    internal enum SyncProgressSteps
    {
        ValidateUser,
        PreparingToSync,
        UploadMeasurements,
        UploadNotes,
        UploadAttachments,
        UploadForms,
        UploadTasks,
        UploadProperties,
        UploadAssetLocations,
        UploadAssetBarcodes,
        DeleteAllConfigurationData,
        DownloadUsers,
        DownloadAssets,
        DownloadMeasurements,
        DownloadNotes,
        DownloadAttachments,
        DownloadForms,
        DownloadTasks,
        DownloadProperties,
        CleanUp
    }
}
