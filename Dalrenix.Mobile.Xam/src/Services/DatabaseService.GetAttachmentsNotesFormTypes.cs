using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Plugin.Media;
using Plugin.Media.Abstractions;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrenix.Mobile.Xam.Services
{
   internal sealed partial class DatabaseService
   {
      /// <summary>
      /// Returns the company's attachment categories sorted by name, or null if the query or any
      /// row conversion throws. Callers must tell null (failure) apart from an empty list (no
      /// categories).
      /// </summary>
      public List<MobileAttachmentCategory> GetAttachmentCategories(IDatabaseConnection customConnection = null)
      {
         var connection = (customConnection ?? _defaultConnection).SqlConnection;
         // Locking on the SQLite connection object serializes every reader that shares it,
         // including calls made through a custom connection.
         lock (connection)
         {
            try
            {
               List<object> whereParameters = new List<object>();
               whereParameters.Add(UserService.Instance.CompanyId);
               string query = @"SELECT
                              ac.AttachmentCategoryId, ac.Name, ac.CompanyId,
                              ac.CreateDate, ac.CreateUser, ac.LastModifiedDate, ac.LastModifiedUser
                           FROM AttachmentCategory ac
                           WHERE ac.CompanyId = ?";
               query += " ORDER BY ac.Name";

               var results = connection.CustomQuery(query, whereParameters.ToArray());
               var returnList = (from row in results
                                 select new MobileAttachmentCategory
                                 {
                                    // Ids and dates come back as text, so they are parsed here. A
                                    // malformed value throws, and the catch then turns the whole
                                    // result into null rather than skipping the row.
                                    AttachmentCategoryId = (Guid?)Guid.Parse((string)row["AttachmentCategoryId"]),
                                    Name = (string)row["Name"],
                                    CompanyId = Guid.Parse((string)row["CompanyId"]),
                                    CreateDate = (DateTime?)DateTime.Parse((string)row["CreateDate"]),
                                    CreateUser = (string)row["CreateUser"],
                                    LastModifiedDate = (DateTime?)DateTime.Parse((string)row["LastModifiedDate"]),
                                    LastModifiedUser = (string)row["LastModifiedUser"]
                                 }).ToList();
               return returnList;
            }
            catch (Exception e)
            {
               return null;
            }
         }
      }

      /// <summary>
      /// Returns null both when no attachment matches and when the query fails. The company filter
      /// means an id from another company also gives null.
      /// </summary>
      public MobileAttachment GetAttachment(Guid? attachmentId, IDatabaseConnection customConnection = null)
      {
         var connection = (customConnection ?? _defaultConnection).SqlConnection;
         lock (connection)
         {
            try
            {
               var result = "SELECT\r\n"
               + "                              a.AttachmentId, a.Name, a.AttachmentCategoryId, ac.Name AS AttachmentCategoryName,\r\n"
               + "                           a.FileType, a.UploadDate, a.Description, a.FileSize, a.AssetId, ast.Name AS AssetName, \r\n"
               + "                              a.CompanyId, a.SourceSystemId, a.CreateDate, a.CreateUser, a.LastModifiedDate, a.LastModifiedUser, a.IsNew\r\n"
               + "                           FROM Attachment a\r\n"
               + "                              INNER JOIN Asset ast ON (a.AssetId = ast.AssetId)\r\n"
               + "                              LEFT JOIN AttachmentCategory ac ON (a.AttachmentCategoryId = ac.AttachmentCategoryId)\r\n"
               + "                           WHERE a.CompanyId = ? AND a.AttachmentId = ?";
               // Arguments are bound by position, so the company id must come before the
               // attachment id to match the placeholder order.
               var results = connection.CustomQuery(result, UserService.Instance.CompanyId, attachmentId);
               var returnList = (from row in results
                                 select MapToAttachmentResult(row)).ToList();
               return returnList.FirstOrDefault();
            }
            catch (Exception e)
            {
               return null;
            }
         }
      }

      /// <summary>
      /// Builds the sync queue: attachments not yet synced, plus deleted attachments from
      /// AttachmentTrash marked IsDeleted.
      /// </summary>
      public async Task<List<MobileAttachment>> GetUnsyncedAttachments(IDatabaseConnection customConnection = null)
      {
         var connectionFinal = customConnection ?? _defaultConnection;
         var connection = connectionFinal.SqlConnection;
         // This is awaited before taking the lock because C# does not allow await inside a lock
         // body. GetAttachments takes and releases the same lock itself. Passing true loads file
         // content for each unsynced attachment.
         List<MobileAttachment> returnList = await GetAttachments(null, false, true, connectionFinal);
         lock (connection)
         {
            try
            {
               List<object> whereParameters = new List<object>();
               whereParameters.Add(UserService.Instance.CompanyId);
               string query2 = @"SELECT 
                              a.AttachmentId, a.Name, a.AssetId, ast.Name AS AssetName, a.CreateDate, a.CompanyId, a.IsNew
                           FROM AttachmentTrash a
                              INNER JOIN Asset ast ON (a.AssetId = ast.AssetId)
                           WHERE a.CompanyId = ?";
               var results2 = connection.CustomQuery(query2, whereParameters.ToArray());
               foreach (var row in results2)
               {
                  // Inserting at index 0 puts deletions ahead of the unsynced attachments, in
                  // reverse of the order the rows were read. For example, trash rows T1 and T2 end
                  // up as T2, T1, then the unsynced items.
                  returnList.Insert(0, new MobileAttachment
                  {
                     AttachmentId = (Guid?)Guid.Parse((string)row["AttachmentId"]),
                     Asset = new MobileAsset
                     {
                        AssetId = (Guid?)Guid.Parse((string)row["AssetId"]),
                        Name = (string)row["AssetName"]
                     },
                     Name = (string)row["Name"],
                     CreateDate = (DateTime?)DateTime.Parse((string)row["CreateDate"]),
                     CompanyId = Guid.Parse((string)row["CompanyId"]),
                     IsNew = Convert.ToBoolean(row["IsNew"]),
                     IsDeleted = true
                  });
               }
               return returnList;
            }
            catch (Exception e)
            {
               return null;
            }
         }
      }
      /// <summary>
      /// When assetId is null, attachments for all assets are returned. includeSynced false keeps
      /// only rows whose IsSynced is false. includeContent loads file data after the query.
      /// </summary>
      public async Task<List<MobileAttachment>> GetAttachments(Guid? assetId, bool includeSynced = true, bool includeContent = false, IDatabaseConnection customConnection = null)
      {
         var connection = (customConnection ?? _defaultConnection).SqlConnection;
         List<MobileAttachment> returnList;
         // returnList is assigned inside the lock and used after it, so the content loading below
         // runs without holding the connection lock.
         lock (connection)
         {
            try
            {
               List<object> whereParameters = new List<object>();
               whereParameters.Add(UserService.Instance.CompanyId);
               string query = "SELECT\r\n"
               + "                              a.AttachmentId, a.Name, a.AttachmentCategoryId, ac.Name AS AttachmentCategoryName,\r\n"
               + "                              a.FileType, a.UploadDate, a.Description, a.FileSize, a.AssetId, ast.Name AS AssetName, \r\n"
               + "                              a.CompanyId, a.SourceSystemId, a.CreateDate, a.CreateUser, a.LastModifiedDate, a.LastModifiedUser, a.IsNew\r\n"
               + "                           FROM Attachment a\r\n"
               + "                              INNER JOIN Asset ast ON (a.AssetId = ast.AssetId)\r\n"
               + "                              LEFT JOIN AttachmentCategory ac ON (ac.AttachmentCategoryId = a.AttachmentCategoryId)\r\n"
               + "                           WHERE a.CompanyId = ?";
               if (assetId != null)
               {
                  query += " AND a.AssetId = ?";
                  // Parameters are appended in the same order as their placeholders are appended
                  // to the query. Keep each pair together when adding filters.
                  whereParameters.Add(assetId);
               }
               if (!includeSynced)
               {
                  query += " AND a.IsSynced = ?";
                  whereParameters.Add(false);
               }
               // Newest first. Attachments created at the same moment are ordered by asset name.
               query += " ORDER BY a.CreateDate DESC, ast.Name";

               var results = connection.CustomQuery(query, whereParameters.ToArray());
               returnList = (from row in results
                             select MapToAttachmentResult(row)).ToList();
            }
            catch (Exception e)
            {
               return null;
            }
         }

         // Content loading sits outside the lock because it is awaited, and await is not allowed
         // inside a lock. Attachments are loaded one after another, each awaited before the next.
         if (includeContent && returnList != null)
         {
            var _attachmentService = DependencyService.Get<AbstractAttachmentService>();
            foreach (var attachment in returnList)
            {
               await _attachmentService.LoadAttachmentContent(attachment, CancellationToken.None);
            }
         }

         return returnList;
      }

      /// <summary>
      /// A null assetId returns notes for every asset of the company. The INNER JOIN drops notes
      /// whose asset row is missing. Returns null on any failure.
      /// </summary>
      public List<MobileNote> GetNotes(Guid? assetId, bool includeSynced = true, IDatabaseConnection customConnection = null)
      {
         var connection = (customConnection ?? _defaultConnection).SqlConnection;
         lock (connection)
         {
            try
            {
               List<object> whereParameters = new List<object>();
               whereParameters.Add(UserService.Instance.CompanyId);
               string query = @"SELECT
                              n.NoteId, n.NoteHTML, n.EffectiveDate, n.AssetId, a.Name AS AssetName,
                              n.CompanyId, n.SourceSystemId, n.CreateDate, n.CreateUser, n.LastModifiedDate, n.LastModifiedUser, n.IsNew
                           FROM Note n
                              INNER JOIN Asset a ON (n.AssetId = a.AssetId)
                           WHERE n.CompanyId = ?";
               if (assetId != null)
               {
                  query += " AND n.AssetId = ?";
                  whereParameters.Add(assetId);
               }
               if (!includeSynced)
               {
                  query += " AND n.IsSynced = ?";
                  whereParameters.Add(false);
               }
               query += " ORDER BY n.EffectiveDate DESC, a.Name";

               var results = connection.CustomQuery(query, whereParameters.ToArray());
               var returnList = (from row in results
                                 select new MobileNote
                                 {
                                    NoteId = (Guid?)Guid.Parse((string)row["NoteId"]),
                                    NoteHTML = Convert.ToString(row["NoteHTML"]),
                                    EffectiveDate = (DateTime?)DateTime.Parse((string)row["EffectiveDate"]),
                                    Asset = new MobileAsset
                                    {
                                       AssetId = (Guid?)Guid.Parse((string)row["AssetId"]),
                                       Name = (string)row["AssetName"]
                                    },
                                    CompanyId = Guid.Parse((string)row["CompanyId"]),
                                    SourceSystemId = (string)row["SourceSystemId"],
                                    CreateDate = (DateTime?)DateTime.Parse((string)row["CreateDate"]),
                                    CreateUser = (string)row["CreateUser"],
                                    LastModifiedDate = (DateTime?)DateTime.Parse((string)row["LastModifiedDate"]),
                                    LastModifiedUser = (string)row["LastModifiedUser"],
                                    IsNew = Convert.ToBoolean(row["IsNew"])
                                 }).ToList();
               return returnList;
            }
            catch (Exception e)
            {
               return null;
            }
         }
      }

      /// <summary>
      /// Returns unsynced notes plus deleted notes from NoteTrash marked IsDeleted, with deletions
      /// first.
      /// </summary>
      public List<MobileNote> GetUnsyncedNotes(IDatabaseConnection customConnection = null)
      {
         var connectionFinal = customConnection ?? _defaultConnection;
         var connection = connectionFinal.SqlConnection;
         lock (connection)
         {
            // GetNotes locks the same connection again. Monitor locks are reentrant on the same
            // thread, so this nested call does not deadlock.
            List<MobileNote> returnList = GetNotes(null, false, connectionFinal);
            try
            {
               List<object> whereParameters = new List<object>();
               whereParameters.Add(UserService.Instance.CompanyId);
               string query2 = @"SELECT 
                              n.NoteId, n.EffectiveDate, n.AssetId, a.Name AS AssetName, n.CompanyId, n.IsNew
                           FROM NoteTrash n
                              INNER JOIN Asset a ON (n.AssetId = a.AssetId)
                           WHERE n.CompanyId = ?";
               var results2 = connection.CustomQuery(query2, whereParameters.ToArray());
               foreach (var row in results2)
               {
                  // Trash rows carry only ids, asset, date, company and IsNew. Other note fields
                  // stay at their defaults on deleted entries.
                  returnList.Insert(0, new MobileNote
                  {
                     NoteId = (Guid?)Guid.Parse((string)row["NoteId"]),
                     Asset = new MobileAsset
                     {
                        AssetId = (Guid?)Guid.Parse((string)row["AssetId"]),
                        Name = (string)row["AssetName"]
                     },
                     EffectiveDate = (DateTime?)DateTime.Parse((string)row["EffectiveDate"]),
                     CompanyId = Guid.Parse((string)row["CompanyId"]),
                     IsNew = Convert.ToBoolean(row["IsNew"]),
                     IsDeleted = true
                  });
               }
               return returnList;
            }
            catch (Exception e)
            {
               return null;
            }
         }
      }

      /// <summary>
      /// Loads the form types for an asset type. Each type carries its fields, each field's allowed
      /// values, and the most recent recorded value for the given asset.
      /// </summary>
      public List<MobileFormType> GetFormTypes(Guid assetId, Guid assetTypeId, IDatabaseConnection customConnection = null)
      {
         var connection = (customConnection ?? _defaultConnection).SqlConnection;
         lock (connection)
         {
            try
            {
               List<object> whereParameters = new List<object>();
               // The order here must follow the placeholders: asset id in the join, then company,
               // then asset type.
               whereParameters.Add(assetId);
               whereParameters.Add(UserService.Instance.CompanyId);
               whereParameters.Add(assetTypeId);

               string query = @"SELECT ft.FormTypeId, ft.Name, ft.AssetTypeId, aft.HasValueNeeded, ft.CompanyId, ft.CreateDate, ft.CreateUser,
                              ft.LastModifiedDate, ft.LastModifiedUser
                           FROM FormType ft
                              LEFT JOIN AssetFormType aft ON (ft.FormTypeId = aft.FormTypeId AND aft.AssetId = ?)
                           WHERE ft.CompanyId = ? AND ft.AssetTypeId = ?
                           ORDER BY ft.Name";

               var results = connection.CustomQuery(query, whereParameters.ToArray());
               var returnList = (from row in results
                                 select new MobileFormType
                                 {
                                    FormTypeId = (Guid?)Guid.Parse((string)row["FormTypeId"]),
                                    Name = (string)row["Name"],
                                    AssetType = new AssetType { AssetTypeId = (Guid?)Guid.Parse((string)row["AssetTypeId"]) },
                                    HasValueNeeded = Convert.ToBoolean(row["HasValueNeeded"]),
                                    CompanyId = Guid.Parse((string)row["CompanyId"]),
                                    CreateDate = (DateTime?)DateTime.Parse((string)row["CreateDate"]),
                                    CreateUser = (string)row["CreateUser"],
                                    LastModifiedDate = (DateTime?)DateTime.Parse((string)row["LastModifiedDate"]),
                                    LastModifiedUser = (string)row["LastModifiedUser"]
                                 }).ToList();
               query = @"SELECT ftf.FormTypeFieldId, ftf.Name, ftf.Label, ftf.DataTypeId, ftf.DataTypeName, ftf.IsMultiline,
                                          ftf.MinValue, ftf.MaxValue, ftf.MinLength, ftf.MaxLength,
                                          ftf.UnitOfMeasureId, ftf.UnitOfMeasureCode, ftf.Description,
                                          ftf.Expression, ftf.IsRequired, ftf.IsAccumulator, ftf.IsAttachment, ftf.DefaultValue,
                                          (CASE WHEN EXISTS (SELECT 1 FROM FormTypeFieldValidValue
                                          WHERE FormTypeFieldId = ftf.FormTypeFieldId) THEN 1 ELSE 0 END) AS HasValidValues,
                                          pffv.FormFieldValueId AS PreviousValueId, pffv.ValueText AS PreviousValueText, 
                                          pffv.FileName AS PreviousFileName, pffv.FileType AS PreviousFileType, pffv.FileSize AS PreviousFileSize
                                       FROM FormTypeField ftf
                                          LEFT JOIN FormFieldValue pffv
                                             ON pffv.FormTypeFieldId = ftf.FormTypeFieldId
                                                AND pffv.FormFieldValueId = (
                                                   SELECT iffv.FormFieldValueId
                                                   FROM FormFieldValue iffv
                                                      INNER JOIN Form if ON (iffv.FormId = if.FormId)
                                                   WHERE iffv.FormTypeFieldId = ftf.FormTypeFieldId
                                                      AND if.AssetId = ?
                                                      AND (iffv.ValueText IS NOT NULL OR iffv.FileName IS NOT NULL)
                                                   ORDER BY if.EffectiveDate DESC LIMIT 1
                                                )
                                       WHERE ftf.FormTypeId = ?
                                       ORDER BY ftf.DisplayOrder";
               string query2 = @"SELECT ValueText FROM FormTypeFieldValidValue WHERE FormTypeFieldId = ? ORDER BY ValueText";

               foreach (var formType in returnList)
               {
                  // One field query runs per form type, and one valid-value query per field that
                  // has valid values. Ten types of five list fields each make 60 queries, all
                  // under the lock.
                  formType.MobileFields = (from row in connection.CustomQuery(query, assetId, formType.FormTypeId)
                                           select new MobileFormTypeField
                                           {
                                              FormTypeFieldId = (Guid?)Guid.Parse((string)row["FormTypeFieldId"]),
                                              Name = (string)row["Name"],
                                              Label = (string)row["Label"],
                                              DataType = row["DataTypeId"] != null ? new DataType
                                              {
                                                 DataTypeId = (Guid?)Guid.Parse((string)row["DataTypeId"]),
                                                 Name = (string)row["DataTypeName"]
                                              } : null,
                                              IsMultiline = Convert.ToBoolean(row["IsMultiline"]),
                                              MinValue = row["MinValue"] != null ? (decimal?)Convert.ToDecimal(row["MinValue"]) : null,
                                              MaxValue = row["MaxValue"] != null ? (decimal?)Convert.ToDecimal(row["MaxValue"]) : null,
                                              MinLength = row["MinLength"] != null ? (int?)Convert.ToDecimal(row["MinLength"]) : null,
                                              MaxLength = row["MaxLength"] != null ? (int?)Convert.ToDecimal(row["MaxLength"]) : null,
                                              Unit = row["UnitOfMeasureId"] != null ? new Unit
                                              {
                                                 UnitId = (Guid?)Guid.Parse((string)row["UnitOfMeasureId"]),
                                                 Code = (string)row["UnitOfMeasureCode"]
                                              } : null,
                                              Description = (string)row["Description"],
                                              Expression = (string)row["Expression"],
                                              IsRequired = Convert.ToBoolean(row["IsRequired"]),
                                              IsAccumulator = Convert.ToBoolean(row["IsAccumulator"]),
                                              IsAttachment = Convert.ToBoolean(row["IsAttachment"]),
                                              DefaultValue = (string)row["DefaultValue"],
                                              HasValidValues = Convert.ToBoolean(row["HasValidValues"]),
                                              PreviousValue = row["PreviousValueId"] != null ? new FormFieldValue
                                              {
                                                 FormFieldValueId = (Guid?)Guid.Parse((string)row["PreviousValueId"]),
                                                 ValueText = (string)row["PreviousValueText"],
                                                 FileName = (string)row["PreviousFileName"],
                                                 FileType = (string)row["PreviousFileType"],
                                                 FileSize = row["PreviousFileSize"] != null ? (long?)Convert.ToInt64(row["PreviousFileSize"]) : null
                                              } : null
                                           }).ToList();
                  foreach (var formTypeField in formType.MobileFields)
                  {
                     if (formTypeField.PreviousValue != null)
                     {
                        // Sets a back-reference so the previous value knows which field it belongs
                        // to.
                        formTypeField.PreviousValue.FormTypeField = formTypeField;
                     }
                     if (formTypeField.HasValidValues)
                     {
                        // Allowed values are sorted as text, so "10" comes before "9".
                        formTypeField.ValidValues = (from validValue in connection.CustomQuery(query2, formTypeField.FormTypeFieldId)
                                                     select (string)validValue["ValueText"]).ToList();
                     }
                  }
               }
               return returnList;
            }
            catch (Exception e)
            {
               // Any failure in the type, field or valid-value queries discards everything and
               // returns null, never a partial list.
               return null;
            }
         }
      }
   }
}
