using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Essentials;

namespace Dalrenix.Mobile.Xam.Services
{
   internal sealed partial class DatabaseService
   {
      public static readonly CultureInfo DB_CULTURE = CultureInfo.GetCultureInfo("en-US");

      #region Singleton

      private static readonly object _instanceLock = new object();

      #endregion Singleton

      /// <summary>
      /// Starts at zero.
      /// </summary>
      public static readonly AutoResetCountdownEvent NonAtomicOperationsCount = new AutoResetCountdownEvent(0);

      /// <summary>
      /// Returns the assets of the current company that have a point location, nearest first, with
      /// Distance in metres from the given position.
      /// </summary>
      public List<MobileAsset> SearchForAssetsByLocation(double latitude, double longitude, CancellationToken token, IDatabaseConnection customConnection = null)
      {
         var connection = customConnection ?? _defaultConnection;

         // Perform the search within a lock.
         lock(connection.SqlConnection)
         {
            try
            {
               // Query for all assets that have a point location
               var args = new List<object>();
               args.Add(UserService.Instance.CompanyId);
               args.Add(latitude);
               args.Add(longitude);
               var query = @"SELECT a.AssetId, a.Name, a.DisplayOrder, a.WellKnownText, a.AssetTypeId, a.AssetTypeName, a.AssetGroupId,
                              ag.Name AS AssetGroupName, ag.DisplayOrder AS AssetGroupDisplayOrder, a.ParentAssetId, a.HasMeasurementValueNeeded, a.HasFormValueNeeded,
                              substr(rtrim(ltrim(ltrim(a.WellKnownText, 'POINT ('), ' '), ')'), instr(rtrim(ltrim(ltrim(a.WellKnownText, 'POINT ('), ' '), ')'), ' ')) AS Latitude,
                              substr(rtrim(ltrim(ltrim(a.WellKnownText, 'POINT ('), ' '), ')'), 1, instr(rtrim(ltrim(ltrim(a.WellKnownText, 'POINT ('), ' '), ')'), ' ') - 1) AS Longitude,
                              a.CompanyId, a.CreateDate, a.CreateUser, a.LastModifiedDate, a.LastModifiedUser
                           FROM Asset a
                              INNER JOIN AssetGroup ag ON (a.AssetGroupId = ag.AssetGroupId)
                           WHERE a.CompanyId = ? AND a.WellKnownText IS NOT NULL
                              AND instr(a.WellKnownText, 'POINT') <> 0 AND instr(a.WellKnownText, 'MULTIPOINT') = 0 AND instr(a.WellKnownText, 'GEOMETRYCOLLECTION') = 0
                           ORDER BY a.Name";

               var query2 = connection.SqlConnection.CustomQuery(query, args.ToArray());
               var assets = query2.Select(row =>
                  {
                     var asset = new MobileAsset
                     {
                        AssetId = Guid.Parse((string)row["AssetId"]),
                        Name = (string)row["Name"],
                        DisplayOrder = (int)row["DisplayOrder"],
                        WellKnownText = (string)row["WellKnownText"],
                        AssetType = new AssetType
                        {
                           AssetTypeId = Guid.Parse((string)row["AssetTypeId"]),
                           Name = (string)row["AssetTypeName"]
                        },
                        AssetGroup = new MobileAssetGroup
                        {
                           AssetGroupId = Guid.Parse((string)row["AssetGroupId"]),
                           Name = (string)row["AssetGroupName"],
                           DisplayOrder = (int)row["AssetGroupDisplayOrder"]
                        },
                        ParentAsset = (row["ParentAssetId"] == null) ? null : new MobileAsset
                        {
                           AssetId = Guid.Parse((string)row["ParentAssetId"])
                        },
                        HasMeasurementValueNeeded = Convert.ToBoolean(row["HasMeasurementValueNeeded"]),
                        HasFormValueNeeded = Convert.ToBoolean(row["HasFormValueNeeded"]),
                        Distance = GetDistance(latitude, longitude, Convert.ToDouble(row["Latitude"], DB_CULTURE), Convert.ToDouble(row["Longitude"], DB_CULTURE)),
                        CompanyId = Guid.Parse((string)row["CompanyId"]),
                        CreateDate = DateTime.Parse((string)row["CreateDate"]),
                        CreateUser = (string)row["CreateUser"],
                        LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
                        LastModifiedUser = (string)row["LastModifiedUser"]
                     };
                     return asset;
                  }).ToList();
               // Cancellation is checked only once, after every row has been mapped and before
               // sorting. The exception it throws is caught below and turns into a null result.
               token.ThrowIfCancellationRequested();
               // Sorting happens in memory because the distance is computed in C#. The SQL order
               // by name only settles ties between equal distances. The number of results is
               // capped by the setting.
               var result = assets.OrderBy(x => x.Distance).Take(SettingsService.MaxNumberOfLocationSearchResults).ToList();

               return result;
            }
            catch(Exception)
            {
               // Any failure, including a cancelled token, ends here, so callers get null rather
               // than an exception and must treat null as "no result" as well as failure.
               return null;
            }
         }
      }

      private double GetDistance(double latitude1, double longitude1, double latitude2, double longitude2)
      {
         var earthRadius = 6371000.0;
         // Haversine distance in metres. Math.Min(1, ...) clamps rounding error just above 1,
         // which would otherwise make Asin return NaN. One degree of latitude gives 2 * 6371000 *
         // pi / 360, about 111,195 m.
         return 2 * earthRadius * Math.Asin(Math.Min(1, Math.Sqrt(Math.Pow(Math.Sin((latitude2 * (Math.PI / 180) - latitude1 * (Math.PI / 180)) / 2), 2) + Math.Cos(latitude1 * (Math.PI / 180)) * Math.Cos(latitude2 * (Math.PI / 180)) * Math.Pow(Math.Sin((longitude2 * (Math.PI / 180) - longitude1 * (Math.PI / 180)) / 2), 2))));
      }

      #region Mapper Methods

      /// <summary>
      /// Maps a group row. The parent group is filled only when ParentGroupId is present, with its
      /// id, name and display order.
      /// </summary>
      private MobileAssetGroup MapToAssetGroupResult(Dictionary<string, object> row)
      {
         var result = new MobileAssetGroup
         {
            AssetGroupId = Guid.Parse((string)row["AssetGroupId"]),
            Name = (string)row["Name"],
            Description = (string)row["Description"],
            DisplayOrder = (int)row["DisplayOrder"],
            ParentGroup = (row["ParentGroupId"] == null) ? null : new MobileAssetGroup
            {
               AssetGroupId = Guid.Parse((string)row["ParentGroupId"]),
               Name = (string)row["ParentGroupName"],
               DisplayOrder = (int)row["ParentGroupDisplayOrder"]
            },
            HasMeasurementValueNeeded = Convert.ToBoolean(row["HasMeasurementValueNeeded"]),
            HasFormValueNeeded = Convert.ToBoolean(row["HasFormValueNeeded"]),
            CompanyId = Guid.Parse((string)row["CompanyId"]),
            CreateDate = DateTime.Parse((string)row["CreateDate"]),
            CreateUser = (string)row["CreateUser"],
            LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
            LastModifiedUser = (string)row["LastModifiedUser"]
         };

         return result;
      }

      /// <summary>
      /// Maps an asset row, including HasChildren. Parent asset and group are filled with the few
      /// columns the row carries.
      /// </summary>
      private MobileAsset MapToAssetResult(Dictionary<string, object> row)
      {
         try
         {
            var result = new MobileAsset
            {
               AssetId = Guid.Parse((string)row["AssetId"]),
               Name = (string)row["Name"],
               Description = (string)row["Description"],
               DisplayOrder = (int)row["DisplayOrder"],
               WellKnownText = (string)row["WellKnownText"],
               Barcode = (row["Barcode"] == null) ? null : new Barcode
               {
                  Code = (string)row["Barcode"],
                  Format = (BarcodeFormat)row["BarcodeFormat"]
               },
               AssetType = new AssetType
               {
                  AssetTypeId = Guid.Parse((string)row["AssetTypeId"]),
                  Name = (string)row["AssetTypeName"]
               },
               AssetGroup = new MobileAssetGroup
               {
                  AssetGroupId = Guid.Parse((string)row["AssetGroupId"]),
                  Name = (string)row["AssetGroupName"],
                  DisplayOrder = (int)row["AssetGroupDisplayOrder"]
               },
               ParentAsset = (row["ParentAssetId"] == null) ? null : new MobileAsset
               {
                  AssetId = Guid.Parse((string)row["ParentAssetId"])
               },
               HasMeasurementValueNeeded = Convert.ToBoolean(row["HasMeasurementValueNeeded"]),
               HasFormValueNeeded = Convert.ToBoolean(row["HasFormValueNeeded"]),
               CompanyId = Guid.Parse((string)row["CompanyId"]),
               CreateDate = DateTime.Parse((string)row["CreateDate"]),
               CreateUser = (string)row["CreateUser"],
               LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
               LastModifiedUser = (string)row["LastModifiedUser"],
               HasChildren = Convert.ToBoolean(row["HasChildren"])
            };

            return result;
         }
         catch(Exception e)
         {
            throw e;
         }
      }

      private MobileProperty MapToPropertyResult(Dictionary<string, object> row)
      {
         var result = new MobileProperty
         {
            PropertyId = Guid.Parse((string)row["PropertyId"]),
            ValueText = Convert.ToString(row["ValueText"]),
            IsValid = Convert.ToBoolean(row["IsValid"]),
            Asset = new MobileAsset
            {
               AssetId = Guid.Parse((string)row["AssetId"]),
               Name = (string)row["AssetName"],
               Description = (string)row["AssetDescription"],
               AssetGroup = new MobileAssetGroup
               {
                  AssetGroupId = Guid.Parse((string)row["AssetGroupId"])
               }
            },
            PropertyType = new PropertyType
            {
               PropertyTypeId = Guid.Parse((string)row["PropertyTypeId"]),
               Name = (string)row["PropertyTypeName"],
               DataType = new DataType
               {
                  DataTypeId = Guid.Parse((string)row["DataTypeId"]),
                  Name = (string)row["DataTypeName"]
               }
            },
            CompanyId = Guid.Parse((string)row["CompanyId"]),
            SourceSystemId = (string)row["SourceSystemId"],
            CreateDate = DateTime.Parse((string)row["CreateDate"]),
            CreateUser = (string)row["CreateUser"],
            LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
            LastModifiedUser = (string)row["LastModifiedUser"],
            IsNew = Convert.ToBoolean(row["IsNew"]),
            IsDeleted = string.IsNullOrEmpty(Convert.ToString(row["ValueText"])),
         };
         return result;
      }

      private MobileAttachment MapToAttachmentResult(Dictionary<string, object> row)
      {
         var result = new MobileAttachment
         {
            AttachmentId = Guid.Parse((string)row["AttachmentId"]),
            Name = Convert.ToString(row["Name"]),
            AttachmentCategory = (row["AttachmentCategoryId"] == null) ? null : new AttachmentCategory
            {
               AttachmentCategoryId = Guid.Parse((string)row["AttachmentCategoryId"]),
               Name = (string)row["AttachmentCategoryName"],
            },
            FileType = Convert.ToString(row["FileType"]),
            UploadDate = (row["UploadDate"] == null) ? null : (DateTime?)DateTime.Parse((string)row["UploadDate"]),
            Description = Convert.ToString(row["Description"]),
            FileSize = Convert.ToInt64(row["FileSize"]),
            Asset = new MobileAsset
            {
               AssetId = Guid.Parse((string)row["AssetId"]),
               Name = (string)row["AssetName"]
            },
            CompanyId = Guid.Parse((string)row["CompanyId"]),
            SourceSystemId = (string)row["SourceSystemId"],
            CreateDate = DateTime.Parse((string)row["CreateDate"]),
            CreateUser = (string)row["CreateUser"],
            LastModifiedDate = DateTime.Parse((string)row["LastModifiedDate"]),
            LastModifiedUser = (string)row["LastModifiedUser"],
            IsNew = Convert.ToBoolean(row["IsNew"])
         };
         return result;
      }

      #endregion Mapper Methods

      #region Asset Has Values Needed Flag Methods

      /// <summary>
      /// Sets or clears the asset's measurement flag and pushes the change up to its parent asset,
      /// or to its group when it has no parent. Propagation stops at the first level whose flag
      /// does not change, so ancestors already in the target state are not touched again.
      /// </summary>
      private void RefreshAssetHasMeasurementValueNeeded(Guid assetId, Guid? parentAssetId, Guid? parentGroupId, bool hasValueNeeded, IDatabaseConnection connection)
      {
         var db = connection.SqlConnection;

         // 1. Update HasMeasurementValueNeeded flag for the asset
         var query = hasValueNeeded
            ? @"UPDATE Asset
               SET HasMeasurementValueNeeded = 1
               WHERE AssetId = ?
                  AND HasMeasurementValueNeeded = 0"
            : @"UPDATE Asset
            SET HasMeasurementValueNeeded = 0
            WHERE AssetId = ?
               AND HasMeasurementValueNeeded = 1
               AND NOT EXISTS (
                  SELECT AssetId
                  FROM AssetMeasurementType
                  WHERE AssetId = ?
                     AND HasValueNeeded > 0)
               AND NOT EXISTS (
                  SELECT AssetId
                  FROM Asset
                  WHERE ParentAssetId = ?
                     AND HasMeasurementValueNeeded > 0)";

         // 2. Recurse up through hierarchy if one of the flags changed
         if(db.Execute(query, assetId, assetId, assetId) > 0)
         {
            // Parent ids passed in by the caller avoid reloading the asset. Recursive calls pass
            // null, so higher levels always look up their own parent.
            if(parentAssetId != null)
            {
               RefreshAssetHasMeasurementValueNeeded(parentAssetId.Value, null, null, hasValueNeeded, connection);

               return;
            }

            if(parentGroupId != null)
            {
               RefreshAssetGroupHasMeasurementValueNeeded(parentGroupId.Value, hasValueNeeded, connection);

               return;
            }

            // Without supplied ids, the parent is read from the stored asset. A parent asset takes
            // precedence over the group.
            var asset = GetAsset(assetId, connection);
            var parent = asset.ParentAsset;
            var group = asset.AssetGroup;

            if(parent != null && parent.AssetId != null)
            {
               RefreshAssetHasMeasurementValueNeeded(parent.AssetId.Value, null, null, hasValueNeeded, connection);
            }
            else if(group != null && group.AssetGroupId != null)
            {
               RefreshAssetGroupHasMeasurementValueNeeded(group.AssetGroupId.Value, hasValueNeeded, connection);
            }
         }
      }

      /// <summary>
      /// The same propagation as the measurement flag, applied to HasFormValueNeeded and
      /// AssetFormType.
      /// </summary>
      private void RefreshAssetHasFormValueNeeded(Guid assetId, Guid? parentAssetId, Guid? parentGroupId, bool hasValueNeeded, IDatabaseConnection connection)
      {
         var db = connection.SqlConnection;

         // 1. Update HasFormValueNeeded flag for the asset
         var query = hasValueNeeded
            ? @"UPDATE Asset
               SET HasFormValueNeeded = 1
               WHERE AssetId = ?
                  AND HasFormValueNeeded = 0"
            : @"UPDATE Asset
            SET HasFormValueNeeded = 0
            WHERE AssetId = ?
               AND HasFormValueNeeded = 1
               AND NOT EXISTS (
                  SELECT AssetId
                  FROM AssetFormType
                  WHERE AssetId = ?
                     AND HasValueNeeded > 0)
               AND NOT EXISTS (
                  SELECT AssetId
                  FROM Asset
                  WHERE ParentAssetId = ?
                     AND HasFormValueNeeded > 0)";

         // 2. Recurse up through hierarchy if one of the flags changed
         if(db.Execute(query, assetId, assetId, assetId) > 0)
         {
            if(parentAssetId != null)
            {
               RefreshAssetHasFormValueNeeded(parentAssetId.Value, null, null, hasValueNeeded, connection);

               return;
            }

            if(parentGroupId != null)
            {
               RefreshAssetGroupHasFormValueNeeded(parentGroupId.Value, hasValueNeeded, connection);

               return;
            }

            var asset = GetAsset(assetId, connection);
            var parent = asset.ParentAsset;
            var group = asset.AssetGroup;

            if(parent != null && parent.AssetId != null)
            {
               RefreshAssetHasFormValueNeeded(parent.AssetId.Value, null, null, hasValueNeeded, connection);
            }
            else if(group != null && group.AssetGroupId != null)
            {
               RefreshAssetGroupHasFormValueNeeded(group.AssetGroupId.Value, hasValueNeeded, connection);
            }
         }
      }

      /// <summary>
      /// Walks up the group chain iteratively. A group is cleared only when no child group and no
      /// asset in it still needs a value. The walk stops when a group does not change or has no
      /// parent group.
      /// </summary>
      private void RefreshAssetGroupHasMeasurementValueNeeded(Guid? assetGroupId, bool hasValueNeeded, IDatabaseConnection connection)
      {
         var db = connection.SqlConnection;
         var assetGroup = assetGroupId;

         while(assetGroup != null)
         {
            // 1. Update HasMeasurementValueNeeded flag for the asset group
            var query = hasValueNeeded
               ? @"UPDATE AssetGroup
               SET HasMeasurementValueNeeded = 1
               WHERE AssetGroupId = ?
                  AND HasMeasurementValueNeeded = 0"
               : @"UPDATE AssetGroup
            SET HasMeasurementValueNeeded = 0
            WHERE AssetGroupId = ?
               AND HasMeasurementValueNeeded = 1
               AND NOT EXISTS (
                  SELECT AssetGroupId
                  FROM AssetGroup
                  WHERE ParentGroupId = ?
                     AND HasMeasurementValueNeeded > 0)
               AND NOT EXISTS (
                  SELECT AssetId
                  FROM Asset
                  WHERE AssetGroupId = ?
                     AND HasMeasurementValueNeeded > 0)";

            // 2. Recurse up through hierarchy if one of the flags changed
            if(db.Execute(query, assetGroup, assetGroup, assetGroup) > 0)
            {
               // The parent group is read from the stored group, and a null ParentGroup ends the
               // loop.
               assetGroup = GetAssetGroup(assetGroup.Value, connection).ParentGroup?.AssetGroupId;
            }
            else
            {
               break;
            }
         }
      }

      /// <summary>
      /// The same group walk as for measurements, applied to the form flag.
      /// </summary>
      private void RefreshAssetGroupHasFormValueNeeded(Guid? assetGroupId, bool hasValueNeeded, IDatabaseConnection connection)
      {
         var db = connection.SqlConnection;
         var assetGroup = assetGroupId;

         while(assetGroup != null)
         {
            // 1. Update HasFormValueNeeded flag for the asset group
            var query = hasValueNeeded
               ? @"UPDATE AssetGroup
               SET HasFormValueNeeded = 1
               WHERE AssetGroupId = ?
                  AND HasFormValueNeeded = 0"
               : @"UPDATE AssetGroup
            SET HasFormValueNeeded = 0
            WHERE AssetGroupId = ?
               AND HasFormValueNeeded = 1
               AND NOT EXISTS (
                  SELECT AssetGroupId
                  FROM AssetGroup
                  WHERE ParentGroupId = ?
                     AND HasFormValueNeeded > 0)
               AND NOT EXISTS (
                  SELECT AssetId
                  FROM Asset
                  WHERE AssetGroupId = ?
                     AND HasFormValueNeeded > 0)";

            // 2. Recurse up through hierarchy if one of the flags changed
            if(db.Execute(query, assetGroup, assetGroup, assetGroup) > 0)
            {
               assetGroup = GetAssetGroup(assetGroup.Value, connection).ParentGroup?.AssetGroupId;
            }
            else
            {
               break;
            }
         }
      }

      #endregion Asset Has Values Needed Flag Methods
   }
}
