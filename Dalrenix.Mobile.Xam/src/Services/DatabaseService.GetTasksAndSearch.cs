using Xamarin.Forms;
using SQLite;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.Services
{
    internal sealed partial class DatabaseService
    {

        #region Tasks

        /// <summary>
        /// Every filter left null is omitted, and every query is scoped to the current user's
        /// CompanyId. Returns null if any step fails, including attachment loading, so callers must
        /// handle a null list as well as an empty one.
        /// </summary>
        public async Task<List<MobileTask>> GetTasks(
          Guid? taskId,
          Guid? assetId = null,
          Guid? taskCategoryId = null,
          Guid? taskStatusTypeId = null,
          Guid? assignedToUserId = null,
          Guid? assignedByUserId = null,
          TaskPriority? priority = null,
          bool includeSynced = true,
          bool includeAttachmentContent = false,
          IDatabaseConnection customConnection = null
          )
        {
            var connection = (customConnection ?? _defaultConnection).SqlConnection;

            List<MobileTask> returnList = null;

            try
            {
                // All access to a SQLite connection is serialized by locking on the connection
                // object itself. Other methods in this class follow the same rule.
                lock (connection)
                {
                    var args = new List<object>();
                    args.Add(UserService.Instance.CompanyId);
                    // The four status ids are formatted into the SQL text, not bound as
                    // parameters, so the CASE can map them to ordinals 0 to 3; any other status
                    // gets 4 and sorts last. Only CompanyId is bound here, so it must stay the
                    // first entry in args.
                    var sql = string.Format(@"SELECT
                              t.TaskId, t.AssetId, a.Name as AssetName, 
                              t.TaskCategoryId, tc.Name as TaskCategoryName,
                              t.TaskStatusTypeId, CASE t.TaskStatusTypeId
                                WHEN '{0}' THEN 0
                                WHEN '{1}' THEN 1
                                WHEN '{2}' THEN 2
                                WHEN '{3}' THEN 3
                                ELSE 4 END TaskStatusTypeOrdinal,
                              t.Title, t.Description, t.Priority,
                              t.AssignedOnDate, t.AssignedToUserId, atu.UserName as AssignedToUserName, t.AssignedByUserId, abu.UserName as AssignedByUserName,
                              t.DueDate, t.CompletedDate, t.CompanyId, t.SourceSystemId,
                              t.CreateDate, t.CreateUser, t.CreateMachine, t.LastModifiedDate, t.LastModifiedUser, t.LastModifiedMachine, 
                              t.SendNotification, t.IsSynced, t.IsNew
                           FROM Task t
                              LEFT JOIN TaskCategory tc ON (t.TaskCategoryId = tc.TaskCategoryId)
                              LEFT JOIN Asset a ON (t.AssetId = a.AssetId)
                              LEFT JOIN User atu ON (t.AssignedToUserId = atu.UserId)
                              LEFT JOIN User abu ON (t.AssignedByUserId = abu.UserId)
                           WHERE t.CompanyId = ?", TaskStatusType.NewTypeId, TaskStatusType.InProgressTypeId, TaskStatusType.CompletedTypeId, TaskStatusType.RemovedTypeId);

                    if (taskId.HasValue)
                    {
                        sql += " AND t.TaskId = ?";
                        args.Add(taskId.Value);
                    }
                    if (assetId.HasValue)
                    {
                        sql += " AND t.AssetId = ?";
                        args.Add(assetId.Value);
                    }
                    if (taskCategoryId.HasValue)
                    {
                        sql += " AND t.TaskCategoryId = ?";
                        args.Add(taskCategoryId.Value);
                    }
                    if (taskStatusTypeId.HasValue)
                    {
                        sql += " AND t.TaskStatusTypeId = ?";
                        args.Add(taskStatusTypeId.Value);
                    }
                    if (assignedToUserId.HasValue)
                    {
                        // This filters on the joined User row, not on t.AssignedToUserId. A task
                        // whose assigned user has no User row will not match, even if its id is
                        // equal.
                        sql += " AND atu.UserId = ?";
                        args.Add(assignedToUserId.Value);
                    }
                    if (assignedByUserId.HasValue)
                    {
                        // Same as above: a task whose assigning user has no matching User row is
                        // excluded.
                        sql += " AND abu.UserId = ?";
                        args.Add(assignedByUserId.Value);
                    }
                    if (priority.HasValue)
                    {
                        sql += " AND t.Priority = ?";
                        args.Add(priority);
                    }
                    if (!includeSynced)
                    {
                        // The bound false selects only rows still waiting to be uploaded.
                        sql += " AND t.IsSynced = ?";
                        args.Add(false);
                    }
                    // Tasks sort by status ordinal first (New, In progress, Completed, Removed,
                    // then any other), and within each status by the newest assignment first.
                    sql += " ORDER BY TaskStatusTypeOrdinal ASC, t.AssignedOnDate DESC";

                    returnList = connection.CustomQuery(sql, args.ToArray())
                        .Select(row =>
                        {
                            // Nullable foreign keys (asset, category, users) produce null objects
                            // when the column is null. Date columns are parsed from their stored
                            // text, so a null in a non-nullable date column throws and the whole
                            // call returns null.
                            var m = new MobileTask
                            {
                                TaskId = Guid.Parse(row["TaskId"] as string),
                                Asset = row["AssetId"] == null ? null : new Asset
                                {
                                    AssetId = Guid.Parse(row["AssetId"] as string),
                                    Name = row["AssetName"] as string
                                },
                                TaskCategory = row["TaskCategoryId"] == null ? null : new MobileTaskCategory
                                {
                                    TaskCategoryId = Guid.Parse(row["TaskCategoryId"] as string),
                                    Name = row["TaskCategoryName"] as string
                                },
                                TaskStatusType = new TaskStatusType
                                {
                                    TaskStatusTypeId = Guid.Parse(row["TaskStatusTypeId"] as string)
                                },
                                Title = row["Title"] as string,
                                Description = row["Description"] as string,
                                Priority = (TaskPriority)Convert.ToInt32(row["Priority"]),
                                AssignedOnDate = DateTime.Parse(row["AssignedOnDate"] as string),
                                AssignedByUser = row["AssignedByUserId"] == null ? null : new User
                                {
                                    UserId = Guid.Parse(row["AssignedByUserId"] as string),
                                    UserName = row["AssignedByUserName"] as string
                                },
                                AssignedToUser = row["AssignedToUserId"] == null ? null : new User
                                {
                                    UserId = Guid.Parse(row["AssignedToUserId"] as string),
                                    UserName = row["AssignedToUserName"] as string
                                },
                                DueDate = row["DueDate"] == null ? default(DateTime?) : DateTime.Parse(row["DueDate"] as string),
                                CompletedDate = row["CompletedDate"] == null ? default(DateTime?) : DateTime.Parse(row["CompletedDate"] as string),
                                CompanyId = Guid.Parse(row["CompanyId"] as string),
                                SourceSystemId = row["SourceSystemId"] as string,
                                CreateDate = DateTime.Parse(row["CreateDate"] as string),
                                CreateUser = row["CreateUser"] as string,
                                LastModifiedDate = DateTime.Parse(row["LastModifiedDate"] as string),
                                LastModifiedUser = row["LastModifiedUser"] as string,
                                SendNotification = Convert.ToBoolean(row["SendNotification"]),
                                IsNew = Convert.ToBoolean(row["IsNew"])
                            };
                            return m;
                        }).ToList();

                    //get the attachments for the returned tasks
                    var attachmentSql = @"SELECT ta.TaskAttachmentId, ta.Name, ta.FileType, ta.FileSize, ta.SourceSystemId, ta.IsNew
                                          FROM TaskAttachment ta
                                          WHERE ta.TaskId = ?";
                    // Attachments are queried once per task, using the same connection while it is
                    // still locked. Every returned task gets a non-null list, even when it has no
                    // attachments.
                    foreach (var t in returnList)
                    {
                        t.Attachments = new List<TaskAttachment>();

                        var attachmentRows = connection.CustomQuery(attachmentSql, t.TaskId);
                        foreach (var attachmentRow in attachmentRows)
                        {
                            var attachment = new MobileTaskAttachment
                            {
                                TaskAttachmentId = Guid.Parse(attachmentRow["TaskAttachmentId"] as string),
                                Name = attachmentRow["Name"] as string,
                                FileType = attachmentRow["FileType"] as string,
                                FileSize = attachmentRow["FileSize"] == null ? default(long?) : Convert.ToInt64(attachmentRow["FileSize"]),
                                SourceSystemId = attachmentRow["SourceSystemId"] as string,
                                IsNew = Convert.ToBoolean(attachmentRow["IsNew"])
                            };

                            t.Attachments.Add(attachment);
                        }
                    }

                }

                //Only load attachment content outside of the connection lock
                if (includeAttachmentContent && returnList != null)
                {
                    // Resolved through the Xamarin.Forms DependencyService, so a platform
                    // implementation must be registered before content is requested.
                    var attachmentService = DependencyService.Get<AbstractAttachmentService>();

                    foreach (var returnTask in returnList)
                    {
                        if (returnTask.Attachments != null)
                        {
                            foreach (var taskAttachment in returnTask.Attachments)
                            {
                                // The adapter wraps the attachment for the attachment service, and
                                // the loaded bytes are copied back onto the task attachment
                                // afterwards.
                                var attachmentAdapter = new TaskAttachmentAdapter(taskAttachment);

                                await attachmentService.LoadAttachmentContent(attachmentAdapter, CancellationToken.None);

                                taskAttachment.Content = attachmentAdapter.Content;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return returnList;
        }


        public async Task<List<MobileTask>> GetUnsyncedTasks(IDatabaseConnection customConnection = null)
        {
            var connection = (customConnection ?? _defaultConnection);
            var sqlLiteConnection = connection.SqlConnection;

            // Passing includeSynced false and includeAttachmentContent true returns only tasks
            // with IsSynced false, with their attachment bytes loaded. The same connection wrapper
            // is passed so both reads use one database.
            var unsyncedTasks = await GetTasks(null, null, null, null, null, null, null, false, true, connection);

            // This lock is taken only after GetTasks has returned and released its own lock on the
            // same connection.
            lock (sqlLiteConnection)
            {
                try
                {
                    var args = new List<object>();
                    args.Add(UserService.Instance.CompanyId);
                    var sql = @"SELECT 
                              t.TaskId, t.Title, t.AssetId, a.Name AS AssetName, t.CompanyId, t.IsNew
                           FROM TaskTrash t
                              LEFT JOIN Asset a ON (t.AssetId = a.AssetId)
                           WHERE t.CompanyId = ?";

                    var rows = sqlLiteConnection.CustomQuery(sql, args.ToArray());

                    foreach (var row in rows)
                    {
                        // Deleted tasks are inserted at index 0, so they come before the unsynced
                        // live tasks. Because each one is inserted at the front, they end up in
                        // reverse query order. Only the id, title, asset, company and IsNew are
                        // filled in; IsDeleted marks them apart from live tasks.
                        unsyncedTasks.Insert(0, new MobileTask
                        {
                            TaskId = Guid.Parse(row["TaskId"] as string),
                            Title = row["Title"] as string,
                            Asset = row["AssetId"] == null ? null : new MobileAsset
                            {
                                AssetId = Guid.Parse(row["AssetId"] as string),
                                Name = row["AssetName"] as string
                            },
                            CompanyId = Guid.Parse(row["CompanyId"] as string),
                            IsNew = Convert.ToBoolean(row["IsNew"]),
                            IsDeleted = true
                        });
                    }

                    return unsyncedTasks;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Counts the user's tasks in the current company whose status is anything other than
        /// Completed, so removed tasks are included. Any failure returns 0, which looks the same as
        /// having no tasks.
        /// </summary>
        public int GetAssignedTaskCount(Guid userId, IDatabaseConnection customConnection = null)
        {
            var sqlLiteConnection = (customConnection ?? _defaultConnection).SqlConnection;

            lock (sqlLiteConnection)
            {
                try
                {
                    var args = new List<object>();
                    args.Add(UserService.Instance.CompanyId);
                    args.Add(userId);
                    args.Add(TaskStatusType.CompletedTypeId);

                    var sql = @"SELECT COUNT(*)
                           FROM Task t
                           WHERE t.CompanyId = ? 
                              AND t.AssignedToUserId = ?
                              AND t.TaskStatusTypeId <> ? ";

                    // Parameters bind in order: company, user, then the excluded status id.
                    return sqlLiteConnection.ExecuteScalar<int>(sql, args.ToArray());
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        #endregion Tasks
        #region TaskAttachments

        /// <summary>
        /// The join to Task limits results to attachments whose task belongs to the current
        /// company. An attachment with no matching task never matches, because t.CompanyId is null.
        /// Returns null when nothing is found or the query fails.
        /// </summary>
        public TaskAttachment GetTaskAttachment(Guid? TaskAttachmentId, IDatabaseConnection customConnection = null)
        {
            var sqlLiteConnection = (customConnection ?? _defaultConnection).SqlConnection;

            lock (sqlLiteConnection)
            {
                try
                {
                    var sql = @"SELECT
                              ta.TaskAttachmentId, ta.Name, ta.FileType, ta.FileSize, ta.SourceSystemId, ta.IsNew
                           FROM TaskAttachment ta
                              LEFT JOIN Task t ON t.TaskId = ta.TaskId
                           WHERE t.CompanyId = ? AND ta.TaskAttachmentId = ?";

                    return sqlLiteConnection.CustomQuery(sql, UserService.Instance.CompanyId, TaskAttachmentId)
                            .Select(row =>
                            {
                                var ad = new MobileTaskAttachment
                                {
                                    TaskAttachmentId = Guid.Parse(row["TaskAttachmentId"] as string),
                                    Name = row["Name"] as string,
                                    FileType = row["FileType"] as string,
                                    FileSize = row["FileSize"] == null ? default(long?) : Convert.ToInt64(row["FileSize"]),
                                    SourceSystemId = row["SourceSystemId"] as string,
                                    IsNew = Convert.ToBoolean(row["IsNew"])
                                };
                                return ad;
                            }).ToList().FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        #endregion TaskAttachments
        #region Search


        public List<DalrenixXamarinEntity> SearchForItemsByName(string searchText, CancellationToken cancelToken, IDatabaseConnection customConnection = null)
        {
            var sqlLiteConnection = (customConnection ?? _defaultConnection).SqlConnection;

            lock (sqlLiteConnection)
            {
                try
                {
                    // Splitting on an empty separator array splits on any whitespace. With
                    // RemoveEmptyEntries, a blank or all-space search gives no tokens and returns
                    // an empty list instead of matching every row.
                    var tokens = searchText.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 0)
                    {
                        return new List<DalrenixXamarinEntity>();
                    }

                    var args = new List<object>();
                    args.Add(UserService.Instance.CompanyId);

                    // The tokens become one ordered LIKE pattern. For example, "pump north" gives
                    // "%pump%north%", which matches names that contain both words in that order
                    // with anything between them.
                    var searchableString = "%";
                    foreach (var t in tokens)
                    {
                        searchableString = searchableString + t + "%";
                    }
                    // The pattern is added twice because the group and asset queries each have two
                    // LIKE placeholders, one for Name and one for Description. The same args array
                    // is reused for all three queries.
                    args.Add(searchableString);
                    args.Add(searchableString);
                    var agSql = @"SELECT
                              ag.AssetGroupId, ag.Name, ag.Description, ag.DisplayOrder, ag.ParentGroupId, pg.Name AS ParentGroupName,
                              pg.DisplayOrder AS ParentGroupDisplayOrder, ag.HasMeasurementValueNeeded, ag.HasFormValueNeeded,
                              ag.CompanyId, ag.CreateDate, ag.CreateUser, ag.LastModifiedDate, ag.LastModifiedUser
                           FROM AssetGroup ag
                              LEFT JOIN AssetGroup pg ON (ag.ParentGroupId = pg.AssetGroupId)
                           WHERE ag.CompanyId = ?
                              AND (ag.Name LIKE ? OR ag.Description LIKE ?)
                           ORDER BY ag.Name";

                    var searchResults = sqlLiteConnection.CustomQuery(agSql, args.ToArray())
                        .Select(row => (DalrenixXamarinEntity)MapToAssetGroupResult(row)).ToList();

                    // Cancellation is checked only between the group and asset queries. The asset
                    // and property queries still run to completion once started.
                    cancelToken.ThrowIfCancellationRequested();

                    // HasChildren is 1 when any asset has this asset as its ParentAssetId. The
                    // INNER JOIN leaves out assets whose AssetGroupId has no matching AssetGroup
                    // row.
                    var asSql = @"SELECT a.AssetId, a.Name, a.Description, a.DisplayOrder, a.WellKnownText, a.Barcode, a.BarcodeFormat, a.AssetTypeId, a.AssetTypeName, a.AssetGroupId,
                              ag.Name AS AssetGroupName, ag.DisplayOrder AS AssetGroupDisplayOrder, a.ParentAssetId, a.HasMeasurementValueNeeded, a.HasFormValueNeeded,
                              a.CompanyId, a.CreateDate, a.CreateUser, a.LastModifiedDate, a.LastModifiedUser, 
                              (CASE WHEN EXISTS (SELECT 1 FROM Asset ca WHERE a.AssetId = ca.ParentAssetId) THEN 1 ELSE 0 END) AS HasChildren
                           FROM Asset a
                              INNER JOIN AssetGroup ag ON (a.AssetGroupId = ag.AssetGroupId)
                           WHERE a.CompanyId = ?
                              AND (a.Name LIKE ? OR a.Description LIKE ?)
                           ORDER BY a.Name";

                    searchResults.AddRange(sqlLiteConnection.CustomQuery(asSql, args.ToArray())
                        .Select(row => MapToAssetResult(row)));

                    // Property values are matched only on ValueText. The INNER JOINs drop
                    // properties that have no matching PropertyType or Asset row.
                    var pSql = @"SELECT
                              p.PropertyId, p.ValueText, p.IsValid, p.AssetId, a.Name AS AssetName, a.Description AS AssetDescription, a.AssetGroupId,
                              pt.PropertyTypeId, pt.Name AS PropertyTypeName, pt.DataTypeId, pt.DataTypeName, p.CompanyId, p.SourceSystemId, 
                              p.CreateDate, p.CreateUser, p.LastModifiedDate, p.LastModifiedUser, p.IsNew
                           FROM Property p
                              INNER JOIN PropertyType pt ON (p.PropertyTypeId = pt.PropertyTypeId)
                              INNER JOIN Asset a ON (p.AssetId = a.AssetId)
                           WHERE p.CompanyId = ? AND p.ValueText LIKE ?
                           ORDER BY pt.Name, a.Name";

                    searchResults.AddRange(sqlLiteConnection.CustomQuery(pSql, args.ToArray())
                        .Select(row => MapToPropertyResult(row)));

                    // The results keep a fixed order: groups first, then assets, then properties.
                    // Each block is sorted by its own ORDER BY.
                    return searchResults;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        #endregion Search
    }
}
