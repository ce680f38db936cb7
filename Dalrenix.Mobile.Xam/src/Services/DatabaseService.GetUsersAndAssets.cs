#region using
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Utilities.Xam;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
#endregion

namespace Dalrenix.Mobile.Xam.Services
{
   internal sealed partial class DatabaseService
   {
      #region SQLite Methods
      public DateTime? GetLastSyncDate(IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         // Locking on the connection object serializes every method here that shares it, so no two
         // queries run on one SQLite connection at once.
         lock (conn)
         {
            try
            {
               string query = @"SELECT LastSyncDate FROM MobileInfo WHERE CompanyId = ?";

               // Filtered by the current user's company; the result is null when no row exists or
               // when the column is null.
               List<Dictionary<string, object>> dictionary = conn.CustomQuery(query, UserService.Instance.CompanyId);

               // FirstOrDefault on an empty row set gives the default of DateTime?, which is null.
               return dictionary.Select(row =>
               {
                  if (row["LastSyncDate"] != null)
                     return DateTime.Parse((string)row["LastSyncDate"]);

                  return (DateTime?)null;
               }).FirstOrDefault();
            }
            catch (Exception)
            {
               // Any error reads the same as never synced, because both return null.
               return null;
            }
         }
      }

      public Guid? GetTransientIdMapping(Guid? temporaryId, IDatabaseConnection customConnection = null)
      {
         // A null id short-circuits to null without querying.
         if (!temporaryId.HasValue)
            return null;

         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               string result = conn.ExecuteScalar<string>(@"SELECT PermanentId FROM TransientIdMap WHERE TemporaryId = ?", temporaryId);

               // An empty or missing mapping means the id has no permanent counterpart yet.
               if (!string.IsNullOrEmpty(result))
                  return Guid.Parse(result);
               else
                  return null;
            }
            catch (Exception)
            {
               // A parse or query error is indistinguishable from having no mapping.
               return null;
            }
         }
      }

      #region User
      public List<MobileUser> GetUsers(IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               // No company filter is applied, so this returns every user stored on the device.
               string query = @"SELECT UserId, UserName, FullName, Email, CompanyId FROM User";

               List<Dictionary<string, object>> dictionary = conn.CustomQuery(query);

               return dictionary.Select(row =>
               {
                  return new MobileUser
                  {
                     UserId = Guid.Parse((string)row["UserId"]),
                     UserName = (string)row["UserName"],
                     FullName = (string)row["FullName"],
                     Email = (string)row["Email"],
                     CompanyId = Guid.Parse((string)row["CompanyId"])
                  };
               }).ToList();
            }
            catch (Exception)
            {
               // Null signals failure, while an empty table gives an empty list, so callers can
               // tell the two apart.
               return null;
            }
         }
      }
      #endregion

      #region AssetGroup
      public MobileAssetGroup GetAssetGroup(Guid assetGroupId, IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               // The LEFT JOIN keeps top-level groups; their parent columns come back null.
               string query = @"SELECT
                              ag.AssetGroupId, ag.Name, ag.Description, ag.DisplayOrder, pg.AssetGroupId AS ParentGroupId,
                              pg.Name AS ParentGroupName, pg.DisplayOrder AS ParentGroupDisplayOrder,
                              ag.HasMeasurementValueNeeded, ag.HasFormValueNeeded,
                              ag.CompanyId, ag.CreateDate, ag.CreateUser, ag.LastModifiedDate, ag.LastModifiedUser
                           FROM AssetGroup ag
                              LEFT JOIN AssetGroup pg ON (ag.ParentGroupId = pg.AssetGroupId)
                           WHERE ag.CompanyId = ? AND ag.AssetGroupId = ?";

               // No match yields null through FirstOrDefault, and so does any error.
               List<Dictionary<string, object>> dictionary = conn.CustomQuery(query, UserService.Instance.CompanyId, assetGroupId);

               return dictionary.Select(s =>
               {
                  return MapToAssetGroupResult(s);
               }).ToList().FirstOrDefault();
            }
            catch (Exception)
            {
               return null;
            }
         }
      }

      public List<MobileAssetGroup> GetAssetGroups(Guid? parentGroupId, bool? hasValueNeeded = null, IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               List<object> args = new List<object>();
               args.Add(UserService.Instance.CompanyId);

               string query = @"SELECT
                              ag.AssetGroupId, ag.Name, ag.Description, ag.DisplayOrder, pg.AssetGroupId AS ParentGroupId,
                              pg.Name AS ParentGroupName, pg.DisplayOrder AS ParentGroupDisplayOrder,
                              ag.HasMeasurementValueNeeded, ag.HasFormValueNeeded,
                              ag.CompanyId, ag.CreateDate, ag.CreateUser, ag.LastModifiedDate, ag.LastModifiedUser
                           FROM AssetGroup ag
                              LEFT JOIN AssetGroup pg ON (ag.ParentGroupId = pg.AssetGroupId)
                           WHERE ag.CompanyId = ?";

               if (parentGroupId != null)
               {
                  // Guid.Empty asks for top-level groups only, those with no parent. A null
                  // parentGroupId applies no parent filter at all.
                  if (parentGroupId == Guid.Empty)
                  {
                     query += " AND ag.ParentGroupId IS NULL";
                  }
                  else
                  {
                     query += " AND ag.ParentGroupId = ?";
                     // Arguments must be appended in the same order as the ? placeholders are
                     // added to the query.
                     args.Add(parentGroupId);
                  }
               }

               if (hasValueNeeded.HasValue)
               {
                  // True matches groups needing either kind of value; false matches only groups
                  // needing neither.
                  if (hasValueNeeded.Value)
                     query += " AND (ag.HasMeasurementValueNeeded = 1 OR ag.HasFormValueNeeded = 1)";
                  else
                     query += " AND (ag.HasMeasurementValueNeeded = 0 AND ag.HasFormValueNeeded = 0)";
               }

               // DisplayOrder decides the order, and Name breaks ties between equal orders.
               query += " ORDER BY ag.DisplayOrder, ag.Name";

               List<Dictionary<string, object>> dictionary = conn.CustomQuery(query, args.ToArray());

               return dictionary.Select(s =>
               {
                  return MapToAssetGroupResult(s);
               }).ToList();
            }
            catch (Exception)
            {
               // Any error returns null instead of a partial list.
               return null;
            }
         }
      }

      public List<MobileAssetGroup> GetAncestorGroups(Guid assetGroupId, IDatabaseConnection customConnection = null)
      {
         // This cache lookup runs before the lock is taken. A hit returns the stored list instance
         // itself, without touching the database.
         if (_ancestorGroupCache.Keys.Contains(assetGroupId))
            return _ancestorGroupCache[assetGroupId];

         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               // The anchor row is the requested group; each recursive step adds the parent of the
               // last row found. Only the anchor is checked against CompanyId.
               string query = @"WITH AncestorGroups(AssetGroupId, Name, Description, DisplayOrder, ParentGroupId, ParentGroupName, ParentGroupDisplayOrder,
                              HasMeasurementValueNeeded, HasFormValueNeeded, CompanyId, CreateDate, CreateUser, LastModifiedDate, LastModifiedUser) AS (
                              
                              SELECT ag.AssetGroupId, ag.Name, ag.Description, ag.DisplayOrder, ag.ParentGroupId, pg.Name AS ParentGroupName,
                                 pg.DisplayOrder AS ParentGroupDisplayOrder, ag.HasMeasurementValueNeeded, ag.HasFormValueNeeded,
                                 ag.CompanyId, ag.CreateDate, ag.CreateUser, ag.LastModifiedDate, ag.LastModifiedUser
                              FROM AssetGroup ag
                                 LEFT JOIN AssetGroup pg ON (ag.ParentGroupId = pg.AssetGroupId)
                              WHERE ag.CompanyId = ? AND ag.AssetGroupId = ?
                           
                              UNION ALL

                              SELECT ag1.AssetGroupId, ag1.Name, ag1.Description, ag1.DisplayOrder, ag1.ParentGroupId, pg1.Name AS ParentGroupName,
                                 pg1.DisplayOrder AS ParentGroupDisplayOrder, ag1.HasMeasurementValueNeeded, ag1.HasFormValueNeeded,
                                 ag1.CompanyId, ag1.CreateDate, ag1.CreateUser, ag1.LastModifiedDate, ag1.LastModifiedUser
                              FROM AssetGroup ag1
                                 LEFT JOIN AssetGroup pg1 ON (ag1.ParentGroupId = pg1.AssetGroupId)
                                 INNER JOIN AncestorGroups m ON (ag1.AssetGroupId = m.ParentGroupId)
                           )
                           
                           SELECT
                              q.AssetGroupId, q.Name, q.Description, q.DisplayOrder, q.ParentGroupId, q.ParentGroupName, q.ParentGroupDisplayOrder, 
                              q.HasMeasurementValueNeeded, q.HasFormValueNeeded, q.CompanyId, q.CreateDate, q.CreateUser, q.LastModifiedDate, q.LastModifiedUser
                           FROM AncestorGroups q";

               List<Dictionary<string, object>> dictionary = conn.CustomQuery(query, UserService.Instance.CompanyId, assetGroupId);

               var results = dictionary.Select(s =>
               {
                  return MapToAssetGroupResult(s);
               }).ToList();

               // Rows come out starting group first, so reversing gives root-to-group order. For
               // example, root G1 > G2 > G3 queried at G3 is returned as G1, G2, G3.
               results.Reverse();
               // The failure path stores nothing, so an error is retried on the next call instead
               // of being cached.
               _ancestorGroupCache[assetGroupId] = results;
               return results;
            }
            catch (Exception)
            {
               // Null on error, and nothing is written to the cache.
               return null;
            }
         }
      }
      #endregion

      #region Asset
      public List<MobileAsset> GetAncestorAssets(Guid assetId, bool includeAsset = false, IDatabaseConnection customConnection = null)
      {
         var connectionToUse = customConnection ?? _defaultConnection;

         SQLiteConnection conn = connectionToUse.SqlConnection;

         lock (conn)
         {
            try
            {

               // With includeAsset the chain starts at the asset itself; otherwise it starts at
               // its parent. GetAsset takes the same lock on the same connection, and a C# lock is
               // re-entrant on one thread, so this nested call does not block.
               Guid? ancestorId = includeAsset ? assetId : GetAsset(assetId, connectionToUse)?.ParentAsset?.AssetId;

               // A root asset asked for without includeAsset has no parent and gives null, not an
               // empty list.
               if (ancestorId == null)
                  return null;

               // The cache is keyed by the starting id, not by assetId plus includeAsset. Asking
               // for child C without includeAsset and for its parent P with includeAsset both
               // start at P and share one cached list.
               if (_ancestorAssetCache.Keys.Contains(ancestorId.Value))
                  return _ancestorAssetCache[ancestorId.Value];

               List<MobileAsset> results = null;

               // Only the anchor row is filtered by CompanyId; parent rows are followed by
               // ParentAssetId alone. The final LEFT JOIN keeps an ancestor whose group row is
               // absent, with a null group name and display order.
               string query = @"WITH AncestorAssets(AssetId, Name, Description, DisplayOrder, WellKnownText, Barcode, BarcodeFormat, AssetTypeId, AssetTypeName, AssetGroupId,
                                 ParentAssetId, HasMeasurementValueNeeded, HasFormValueNeeded, CompanyId, CreateDate, CreateUser, LastModifiedDate, LastModifiedUser) AS (
                              
                              SELECT a.AssetId, a.Name, a.Description, a.DisplayOrder, a.WellKnownText, a.Barcode, a.BarcodeFormat, a.AssetTypeId, a.AssetTypeName, a.AssetGroupId,
                                 a.ParentAssetId, a.HasMeasurementValueNeeded, a.HasFormValueNeeded, a.CompanyId, a.CreateDate, a.CreateUser, a.LastModifiedDate, a.LastModifiedUser
                              FROM Asset a
                              WHERE a.CompanyId = ? AND a.AssetId = ? 

                              UNION ALL

                              SELECT a1.AssetId, a1.Name, a1.Description, a1.DisplayOrder, a1.WellKnownText, a1.Barcode, a1.BarcodeFormat, a1.AssetTypeId, a1.AssetTypeName, a1.AssetGroupId,
                                 a1.ParentAssetId, a1.HasMeasurementValueNeeded, a1.HasFormValueNeeded, a1.CompanyId, a1.CreateDate, a1.CreateUser, a1.LastModifiedDate, a1.LastModifiedUser
                              FROM Asset a1
                                 INNER JOIN AncestorAssets m ON (a1.AssetId = m.ParentAssetId)
                           )

                           SELECT q.AssetId, q.Name, q.Description, q.DisplayOrder, q.WellKnownText, q.Barcode, q.BarcodeFormat, q.AssetTypeId, q.AssetTypeName, q.AssetGroupId,
                                 ag.Name AS AssetGroupName, ag.DisplayOrder AS AssetGroupDisplayOrder, q.ParentAssetId, q.HasMeasurementValueNeeded, q.HasFormValueNeeded,
                                 q.CompanyId, q.CreateDate, q.CreateUser, q.LastModifiedDate, q.LastModifiedUser, 
                                 (CASE WHEN EXISTS (SELECT 1 FROM Asset ca WHERE ca.ParentAssetId = q.AssetId) THEN 1 ELSE 0 END) AS HasChildren
                           FROM AncestorAssets q
                              LEFT JOIN AssetGroup ag ON (q.AssetGroupId = ag.AssetGroupId)";

               results = conn.CustomQuery(query, UserService.Instance.CompanyId, ancestorId.Value)
                  .Select(s =>
                  {
                     return MapToAssetResult(s);
                  }).ToList();

               // The recursion emits the starting asset first and then each parent in turn.
               // Reversing puts the root first: for root R > P > A starting at A, rows come as A,
               // P, R and are returned as R, P, A.
               results.Reverse();
               // Callers receive this same list instance on later hits, so changing it changes
               // what the cache returns.
               _ancestorAssetCache[ancestorId.Value] = results;
               return results;
            }
            catch (Exception)
            {
               // Null on error, and nothing is written to the cache.
               return null;
            }
         }
      }

      public MobileAsset GetAsset(Guid assetId, IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               string query = @"SELECT a.AssetId, a.Name, a.Description, a.DisplayOrder, a.WellKnownText, a.Barcode, a.BarcodeFormat, a.AssetTypeId, a.AssetTypeName, a.AssetGroupId,
                              ag.Name AS AssetGroupName, ag.DisplayOrder AS AssetGroupDisplayOrder, a.ParentAssetId, a.HasMeasurementValueNeeded, a.HasFormValueNeeded,
                              a.CompanyId, a.CreateDate, a.CreateUser, a.LastModifiedDate, a.LastModifiedUser, 
                              (CASE WHEN EXISTS (SELECT 1 FROM Asset ca WHERE a.AssetId = ca.ParentAssetId) THEN 1 ELSE 0 END) AS HasChildren
                           FROM Asset a
                              INNER JOIN AssetGroup ag ON (a.AssetGroupId = ag.AssetGroupId)
                           WHERE a.CompanyId = ? AND a.AssetId = ?";

               return conn.CustomQuery(query, UserService.Instance.CompanyId, assetId)
                  .Select(s =>
                  {
                     return MapToAssetResult(s);
                  }).FirstOrDefault();
            }
            catch (Exception)
            {
               // Null covers both not found and a failed query.
               return null;
            }
         }
      }

      public List<MobileAsset> GetAsset(Barcode barcode, IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               string query = @"SELECT a.AssetId, a.Name, a.Description, a.DisplayOrder, a.WellKnownText, a.Barcode, a.BarcodeFormat, a.AssetTypeId, a.AssetTypeName, a.AssetGroupId,
                              ag.Name AS AssetGroupName, ag.DisplayOrder AS AssetGroupDisplayOrder, a.ParentAssetId, a.HasMeasurementValueNeeded, a.HasFormValueNeeded,
                              a.CompanyId, a.CreateDate, a.CreateUser, a.LastModifiedDate, a.LastModifiedUser, 
                              (CASE WHEN EXISTS (SELECT 1 FROM Asset ca WHERE a.AssetId = ca.ParentAssetId) THEN 1 ELSE 0 END) AS HasChildren
                           FROM Asset a
                              INNER JOIN AssetGroup ag ON (a.AssetGroupId = ag.AssetGroupId)
                           WHERE a.CompanyId = ? AND a.Barcode = ?";

               // Only the code is matched, not its format. Several assets can carry the same code,
               // which is why a list is returned; it is empty when nothing matches.
               return conn.CustomQuery(query, UserService.Instance.CompanyId, barcode.Code)
                  .Select(s =>
                  {
                     return MapToAssetResult(s);
                  }).ToList();
            }
            catch (Exception)
            {
               // Null means the query failed; no match gives an empty list.
               return null;
            }
         }
      }

      public List<MobileAsset> GetAssets(Guid? assetGroupId = null, Guid? parentAssetId = null, bool? hasValueNeeded = null, IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               List<object> args = new List<object>();
               args.Add(UserService.Instance.CompanyId);

               string query = @"SELECT a.AssetId, a.Name, a.Description, a.DisplayOrder, a.WellKnownText, a.Barcode, a.BarcodeFormat, a.AssetTypeId, a.AssetTypeName, a.AssetGroupId,
                              ag.Name AS AssetGroupName, ag.DisplayOrder AS AssetGroupDisplayOrder, a.ParentAssetId, a.HasMeasurementValueNeeded, a.HasFormValueNeeded,
                              a.CompanyId, a.CreateDate, a.CreateUser, a.LastModifiedDate, a.LastModifiedUser, 
                              (CASE WHEN EXISTS (SELECT 1 FROM Asset ca WHERE a.AssetId = ca.ParentAssetId) THEN 1 ELSE 0 END) AS HasChildren
                           FROM Asset a
                              INNER JOIN AssetGroup ag ON (a.AssetGroupId = ag.AssetGroupId)
                           WHERE a.CompanyId = ?";

               if (assetGroupId != null)
               {
                  query += " AND a.AssetGroupId = ?";
                  // Arguments must stay in placeholder order: CompanyId, then group, then parent.
                  args.Add(assetGroupId);
               }

               // An explicit parent wins over the group filter. When only a group is given, just
               // that group's root assets are returned. With neither, every asset of the company
               // is returned.
               if (parentAssetId != null)
               {
                  query += " AND a.ParentAssetId = ?";
                  args.Add(parentAssetId);
               }
               else if (assetGroupId != null)
               {
                  query += " AND a.ParentAssetId IS NULL";

               }

               if (hasValueNeeded.HasValue)
               {
                  if (hasValueNeeded.Value)
                     query += " AND (a.HasMeasurementValueNeeded = 1 OR a.HasFormValueNeeded = 1)";
                  else
                     query += " AND (a.HasMeasurementValueNeeded = 0 AND a.HasFormValueNeeded = 0)";
               }

               query += " ORDER BY a.DisplayOrder, a.Name";

               return conn.CustomQuery(query, args.ToArray())
                  .Select(s =>
                  {
                     return MapToAssetResult(s);
                  }).ToList();
            }
            catch (Exception)
            {
               // Null means the query failed; no match gives an empty list.
               return null;
            }
         }
      }

      public List<MobileAsset> GetUnsyncedAssetLocations(IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               List<object> args = new List<object>();
               args.Add(UserService.Instance.CompanyId);
               // Bound as the IsLocationSynced argument, so only assets whose location is still
               // pending are selected.
               args.Add(false);


               string query = @"SELECT AssetId, Name, WellKnownText
                           FROM Asset
                           WHERE CompanyId = ? AND IsLocationSynced = ?";

               List<Dictionary<string, object>> dictionary = conn.CustomQuery(query, args.ToArray());

               var results = dictionary.Select(row =>
               {
                  // Only the id, name and location are filled; every other member keeps its
                  // default.
                  MobileAsset asset = new MobileAsset();
                  asset.AssetId = Guid.Parse((string)row["AssetId"]);
                  asset.Name = (string)row["Name"];
                  asset.WellKnownText = (string)row["WellKnownText"];
                  return asset;
               }).ToList();

               return results;
            }
            catch (Exception)
            {
               // Null on error, while an empty list means nothing is pending.
               return null;
            }
         }
      }

      public List<MobileAsset> GetUnsyncedAssetBarcodes(IDatabaseConnection customConnection = null)
      {
         SQLiteConnection conn = (customConnection ?? _defaultConnection).SqlConnection;

         lock (conn)
         {
            try
            {
               List<object> args = new List<object>();
               args.Add(UserService.Instance.CompanyId);
               // Bound as the IsBarcodeSynced argument, so only assets with a pending barcode
               // change are selected.
               args.Add(false);

               string query = @"SELECT AssetId, Name, Barcode, BarcodeFormat
                           FROM Asset
                           WHERE CompanyId = ? AND IsBarcodeSynced = ?";

               List<Dictionary<string, object>> dictionary = conn.CustomQuery(query, args.ToArray());

               var results = dictionary.Select(row =>
               {
                  MobileAsset asset = new MobileAsset();
                  asset.AssetId = Guid.Parse((string)row["AssetId"]);
                  asset.Name = (string)row["Name"];
                  // A null barcode column leaves Barcode null, so a pending removal shows up as an
                  // asset with no barcode.
                  asset.Barcode = row["Barcode"] != null ? new Barcode { Code = (string)row["Barcode"], Format = (BarcodeFormat)row["BarcodeFormat"] } : null;
                  return asset;
               }).ToList();

               return results;
            }
            catch (Exception)
            {
               // Null on error, while an empty list means nothing is pending.
               return null;
            }
         }
      }
      #endregion

      #endregion
   }
}
