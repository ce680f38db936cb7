/*
 * Checks runtime permissions through Xamarin.Essentials and requests them when needed. Each method
 * returns true only when the final status is Granted. Every check reads the current status,
 * prompts only if the permission is not already granted, and then compares the result. Exceptions
 * from the platform calls are rethrown unchanged to the caller. The photos check always runs the
 * storage read and write checks first, and the camera check runs them when asked. Both stop at the
 * first denial, so no later prompt appears.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class RuntimePermissionsChecker
    {
        public static async Task<bool> VerifyLocationPermissions()
        {
            try
            {
                var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

                // Request only if not already granted.
                if (status != PermissionStatus.Granted)
                    status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

                // Any status other than Granted, such as Denied or Restricted, gives false.
                return status == PermissionStatus.Granted;
            }
            catch (Exception)
            {
                // Permissions unsupported by device
                throw;
            }
        }

        public static async Task<bool> VerifyStorageReadPermissions()
        {
            try
            {
                var status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();

                // Request only if not already granted.
                if (status != PermissionStatus.Granted)
                    status = await Permissions.RequestAsync<Permissions.StorageRead>();

                // Any status other than Granted gives false.
                return status == PermissionStatus.Granted;
            }
            catch (Exception)
            {
                // Permissions unsupported by device
                throw;
            }
        }

        public static async Task<bool> VerifyStorageWritePermissions()
        {
            try
            {
                var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

                // Request only if not already granted.
                if (status != PermissionStatus.Granted)
                    status = await Permissions.RequestAsync<Permissions.StorageWrite>();

                // Any status other than Granted gives false.
                return status == PermissionStatus.Granted;
            }
            catch (Exception)
            {
                // Permissions unsupported by device
                throw;
            }
        }

        public static async Task<bool> VerifyPhotosPermissions()
        {
            // All platforms use the storage read/write permissions
            var hasStoragePermissions = await VerifyStorageReadPermissions() && await VerifyStorageWritePermissions();
            
            // iOS uses the photos permission as well
            if (!hasStoragePermissions)
                return false;

            // This point is reached only after both storage permissions are granted.
            try
            {
                var status = await Permissions.CheckStatusAsync<Permissions.Photos>();
                
                // Request only if not already granted.
                if (status != PermissionStatus.Granted)
                    status = await Permissions.RequestAsync<Permissions.Photos>();

                return status == PermissionStatus.Granted;
            }
            catch (Exception)
            {
                // Permissions unsupported by device
                throw;
            }
        }

        public static async Task<bool> VerifyCameraPermissions(bool verifyStoragePermissions = false)
        {
            // Storage checks run only when requested. The || short-circuits, so a denied read
            // skips the write request and the camera request.
            if (verifyStoragePermissions && (!await VerifyStorageReadPermissions() || !await VerifyStorageWritePermissions()))
                return false;

            try
            {
                var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
                
                // Request only if not already granted.
                if (status != PermissionStatus.Granted)
                    status = await Permissions.RequestAsync<Permissions.Camera>();

                // Any status other than Granted gives false.
                return status == PermissionStatus.Granted;
            }
            catch (Exception)
            {
                // Permissions unsupported by device
                throw;
            }
        }
    }
}
