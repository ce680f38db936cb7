// Stands in for the company's web server: the endpoints the app calls (ValidateUser, sync, attachment
// content and previews, task attachment content, form PDFs), answering from its own JSON data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Task = System.Threading.Tasks.Task;

namespace Dalrenix.Server
{
	/// <summary>
	/// Main blocks on the running app that Start returns; a caller of Start gets the app and its
	/// address and chooses itself when to stop it.
	/// </summary>
	public class Program
	{
		/// <summary>Usage: Dalrenix.Server [dataFile] [port]; the data file is read and written in place.</summary>
		public static void Main(string[] args)
		{
			// With no arguments the data file is data.json beside the built program and the port
			// is 5080; a port that is not a number makes int.Parse throw before anything starts.
			var app = Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data.json"), out var url,
				args.Length > 1 ? int.Parse(args[1]) : 5080);
			Console.WriteLine($"Dalrenix server listening on {url}");
			app.WaitForShutdown();
		}

		/// <summary>Starts the server on 127.0.0.1 (port 0 = a free one); url ends with '/'. use: a
		/// middleware that each request passes through first.</summary>
		public static WebApplication Start(string dataFile, out string url, int port = 0, Func<HttpContext, Func<Task>, Task> use = null)
		{
			var builder = WebApplication.CreateSlimBuilder();
			// With the providers cleared, requests are not logged; the only output is the address
			// Main prints.
			builder.Logging.ClearProviders();
			// Port 0 lets the OS pick a free port on the loopback address, which is why the real
			// address is read back after Start rather than built from port.
			builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
			var app = builder.Build();
			// Added before the endpoints are mapped, so the middleware sees each request before
			// any handler and decides itself whether to call the next step.
			if (use != null) app.Use(use);
			// One Store, and so one Data object, serves every endpoint for the server's lifetime;
			// the data file must exist and hold valid JSON, or this throws before the server
			// starts.
			new Endpoints(new Store(dataFile)).Map(app);
			app.Start();
			url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";
			return app;
		}
	}

	/// <summary>The server's data as kept in the data file.</summary>
	public class Data
	{
		public Company Company { get; set; }
		/// <summary>
		/// Keyed by the user name exactly as stored on the user; FindUser matches the name
		/// case-insensitively but looks the password up under the stored name.
		/// </summary>
		public Dictionary<string, string> Passwords { get; set; } = new Dictionary<string, string>();
		/// <summary>
		/// Each list is filled from the JSON file; a list the file leaves out stays empty from its
		/// initializer.
		/// </summary>
		public List<MobileUser> Users { get; set; } = new List<MobileUser>();
		public List<MobileAssetGroup> AssetGroups { get; set; } = new List<MobileAssetGroup>();
		public List<MobileAsset> Assets { get; set; } = new List<MobileAsset>();
		public List<MobileMeasurementType> MeasurementTypes { get; set; } = new List<MobileMeasurementType>();
		public List<MobileAssetMeasurementType> AssetMeasurementTypes { get; set; } = new List<MobileAssetMeasurementType>();
		public List<MobilePropertyType> PropertyTypes { get; set; } = new List<MobilePropertyType>();
		public List<MobileFormType> FormTypes { get; set; } = new List<MobileFormType>();
		public List<MobileAssetFormType> AssetFormTypes { get; set; } = new List<MobileAssetFormType>();
		public List<MobileAttachmentCategory> AttachmentCategories { get; set; } = new List<MobileAttachmentCategory>();
		public List<MobileTaskCategory> TaskCategories { get; set; } = new List<MobileTaskCategory>();
		public List<MobileMeasurement> Measurements { get; set; } = new List<MobileMeasurement>();
		public List<MobileNote> Notes { get; set; } = new List<MobileNote>();
		public List<MobileAttachment> Attachments { get; set; } = new List<MobileAttachment>();
		public List<MobileForm> Forms { get; set; } = new List<MobileForm>();
		public List<MobileTask> Tasks { get; set; } = new List<MobileTask>();
		public List<MobileProperty> Properties { get; set; } = new List<MobileProperty>();
	}

	/// <summary>The data file plus a folder of file contents beside it, named by attachment id.</summary>
	public class Store
	{
		private readonly string _dataFile;
		public readonly string FilesDir;
		public readonly Data Data;

		public Store(string dataFile)
		{
			_dataFile = dataFile;
			// For data.json the contents folder is data-files beside it, since ChangeExtension
			// with null drops the extension.
			FilesDir = Path.ChangeExtension(dataFile, null) + "-files";
			Directory.CreateDirectory(FilesDir);
			// The file is read only here; every later change lives in Data until Save rewrites the
			// file.
			Data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
		}

		/// <summary>
		/// Rewrites the whole file from Data; both callers hold the lock on Data around it, so a
		/// write never interleaves with a change.
		/// </summary>
		public void Save() => File.WriteAllText(_dataFile, JsonConvert.SerializeObject(Data, Formatting.Indented));

		/// <summary>
		/// Attachments, task attachments and form file values share this folder, each file named by
		/// its own id in lower-case hyphenated form.
		/// </summary>
		public string FilePath(Guid id) => Path.Combine(FilesDir, id.ToString());
	}

	/// <summary>
	/// Maps the mobile routes onto the Store's Data; each handler that reads or changes Data does
	/// so under lock (D), as requests may run concurrently.
	/// </summary>
	public class Endpoints
	{
		private readonly Store _store;
		private Data D => _store.Data;

		public Endpoints(Store store) { _store = store; }

		public void Map(WebApplication app)
		{
			// The one route without Basic credentials: name and password come in the JSON body,
			// and a wrong pair still answers 200, with the error message inside the ApiResponse
			// rather than a 401.
			app.MapPost("mobile/ValidateUser", async ctx =>
			{
				// A body of JSON null gives p null, and a null password never matches in FindUser.
				var p = JsonConvert.DeserializeObject<ValidateMobileUserParameters>(await Body(ctx));
				MobileUser user;
				lock (D) user = FindUser(p?.UserName, p?.Password);
				await Json(ctx, user == null
					? new ApiResponse<User>("Failed to validate user. Incorrect email or password.")
					: new ApiResponse<User>(user));
			});
			app.MapGet("mobile/Sync/{kind}", ctx => Authorized(ctx, user => Json(ctx, Download((string)ctx.Request.RouteValues["kind"], Since(ctx), user))));
			app.MapPost("mobile/Sync/{kind}", ctx => Authorized(ctx, async user =>
			{
				// The body is read before the lock is taken, so a slow upload does not hold up
				// other requests.
				var body = await Body(ctx);
				object result;
				lock (D)
				{
					result = Upload((string)ctx.Request.RouteValues["kind"], body, user);
					// Only a handled kind is written back to the file; an unknown kind or asset
					// leaves Data unchanged and answers 404.
					if (result != null) _store.Save();
				}
				await (result == null ? Status(ctx, HttpStatusCode.NotFound) : Json(ctx, result));
			}));
			// Attachment and task attachment contents live in the same files folder under their
			// ids, so both route pairs go to the same SendFile and ReceiveFile.
			app.MapGet("mobile/Attachments/{id:guid}/Content", ctx => Authorized(ctx, user => SendFile(ctx, Id(ctx), "application/octet-stream")));
			app.MapPost("mobile/Attachments/{id:guid}/Content", ctx => Authorized(ctx, user => ReceiveFile(ctx, Id(ctx))));
			app.MapGet("mobile/TaskAttachments/{id:guid}/Content", ctx => Authorized(ctx, user => SendFile(ctx, Id(ctx), "application/octet-stream")));
			app.MapPost("mobile/TaskAttachments/{id:guid}/Content", ctx => Authorized(ctx, user => ReceiveFile(ctx, Id(ctx))));
			app.MapGet("mobile/Attachments/{id:guid}/Preview", ctx => Authorized(ctx, user => Preview(ctx, Id(ctx))));
			app.MapGet("mobile/Forms/{id:guid}/Pdf", ctx => Authorized(ctx, user => Pdf(ctx, Id(ctx))));
		}

		#region Plumbing

		private static async Task<string> Body(HttpContext ctx)
		{
			using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
			return await reader.ReadToEndAsync();
		}

		private static Task Json(HttpContext ctx, object value)
		{
			ctx.Response.ContentType = "application/json";
			return ctx.Response.WriteAsync(JsonConvert.SerializeObject(value));
		}

		/// <summary>
		/// Sets only the status code and writes no body; callers return right after.
		/// </summary>
		private static Task Status(HttpContext ctx, HttpStatusCode code)
		{
			ctx.Response.StatusCode = (int)code;
			return Task.CompletedTask;
		}

		/// <summary>
		/// The {id:guid} route constraint only matches a value that parses as a Guid, so Guid.Parse
		/// cannot fail here.
		/// </summary>
		private static Guid Id(HttpContext ctx) => Guid.Parse((string)ctx.Request.RouteValues["id"]);

		/// <summary>
		/// A missing or empty lastSyncDate means a full download; a time without an offset is taken
		/// as UTC and any time comes back in UTC, so 10:00+02:00 gives 08:00 UTC.
		/// </summary>
		private static DateTime? Since(HttpContext ctx)
		{
			string s = ctx.Request.Query["lastSyncDate"];
			return string.IsNullOrEmpty(s) ? (DateTime?)null
				: DateTime.Parse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
		}

		/// <summary>
		/// Among users neither deleted nor unapproved, the first whose name matches ignoring case
		/// is taken; the password must then equal the stored one with ordinal, case-sensitive
		/// comparison, and a null password never matches.
		/// </summary>
		private MobileUser FindUser(string userName, string password)
		{
			var user = D.Users.FirstOrDefault(u => !u.IsDeleted && u.IsApproved && string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
			return user != null && password != null && D.Passwords.TryGetValue(user.UserName, out var pw) && pw == password ? user : null;
		}

		/// <summary>HTTP Basic credentials are checked on every call but ValidateUser; 401 when wrong.</summary>
		private Task Authorized(HttpContext ctx, Func<MobileUser, Task> action)
		{
			MobileUser user = null;
			string header = ctx.Request.Headers.Authorization;
			// Only the Basic scheme is read; no header or another scheme leaves user null and
			// answers 401.
			if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					// The rest of the header is base64 of name:password; bad base64 throws
					// FormatException, caught below, which also ends in 401.
					var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
					// Splitting at the first colon lets the password itself hold colons; an empty
					// name, colon at 0, is refused without a lookup.
					int colon = pair.IndexOf(':');
					if (colon > 0)
						lock (D) user = FindUser(pair.Substring(0, colon), pair.Substring(colon + 1));
				}
				catch (FormatException) { }
			}
			// Download and Upload scope their rows by this user's CompanyId.
			return user == null ? Status(ctx, HttpStatusCode.Unauthorized) : action(user);
		}

		/// <summary>
		/// Each row Save, UpdateAsset or Touch writes is stamped here: modified date and user
		/// always move to now and this user, and the row is put in the user's company whatever it
		/// said.
		/// </summary>
		private static void Stamp(DalrenixXamarinEntity row, MobileUser user)
		{
			row.LastModifiedDate = DateTime.UtcNow;
			row.LastModifiedUser = user.UserName;
			// Save replaces the stored row with the uploaded one, so the create stamp survives
			// only when the client sends it back; otherwise it becomes this upload's time.
			row.CreateDate ??= row.LastModifiedDate;
			row.CreateUser ??= user.UserName;
			row.CompanyId = user.CompanyId.Value;
		}

		#endregion

		#region Download

		/// <summary>The rows of one kind changed since the client's last sync (all when it has none),
		/// deleted ones flagged IsDeleted, parents before children. Users carry no change date and
		/// are always sent.</summary>
		private object Download(string kind, DateTime? since, MobileUser user)
		{
			lock (D)
			{
				Guid company = user.CompanyId.Value;
				// A row counts when it is in the user's company and, on an incremental sync, was
				// modified at or after since; a row without LastModifiedDate is then left out but
				// sent on a full sync, and deleted rows are not filtered, so a deletion reaches
				// clients as a row with IsDeleted set.
				bool Changed(DalrenixXamarinEntity r) => r.CompanyId == company && (since == null || r.LastModifiedDate?.ToUniversalTime() >= since);
				// Users skip Changed and go out in full on each sync, deleted ones included.
				// Groups and assets are sorted by tree depth so a parent precedes its children,
				// and their due flags and the link kinds' due dates are recomputed on the stored
				// objects as they are sent.
				object rows = kind switch
				{
					"Users" => D.Users.Where(u => u.CompanyId == company).ToList(),
					"AssetGroups" => D.AssetGroups.Where(Changed).OrderBy(GroupDepth).Select(g => { SetFlags(g); return g; }).ToList(),
					"Assets" => D.Assets.Where(Changed).OrderBy(AssetDepth).Select(a => { SetFlags(a); return a; }).ToList(),
					"AttachmentCategories" => D.AttachmentCategories.Where(Changed).ToList(),
					"TaskCategories" => D.TaskCategories.Where(Changed).ToList(),
					"MeasurementTypes" => D.MeasurementTypes.Where(Changed).ToList(),
					"PropertyTypes" => D.PropertyTypes.Where(Changed).ToList(),
					"FormTypes" => D.FormTypes.Where(Changed).ToList(),
					"AssetMeasurementTypes" => D.AssetMeasurementTypes.Where(Changed).Select(t => { SetNeeded(t); return t; }).ToList(),
					"AssetFormTypes" => D.AssetFormTypes.Where(Changed).Select(t => { SetNeeded(t); return t; }).ToList(),
					"Measurements" => D.Measurements.Where(Changed).ToList(),
					"Notes" => D.Notes.Where(Changed).ToList(),
					"Attachments" => D.Attachments.Where(Changed).ToList(),
					"Forms" => D.Forms.Where(Changed).ToList(),
					"Tasks" => D.Tasks.Where(Changed).ToList(),
					"Properties" => D.Properties.Where(Changed).ToList(),
					_ => null
				};
				// The count is the number of rows sent; an unknown kind answers 200 with an error
				// message, unlike an unknown upload kind, which answers 404.
				return rows == null ? new ApiResponse<object>($"Unknown kind {kind}.") : new ApiResponse<object>(rows, ((System.Collections.ICollection)rows).Count);
			}
		}

		/// <summary>
		/// Counts parent hops: a top group is 0, a group under it 1, one below that 2; every parent
		/// id must be present in AssetGroups, or First throws.
		/// </summary>
		private int GroupDepth(AssetGroup g) => g.ParentGroup?.AssetGroupId is Guid p ? 1 + GroupDepth(D.AssetGroups.First(x => x.AssetGroupId == p)) : 0;

		/// <summary>
		/// Same for assets through ParentAsset; the asset's group plays no part, so assets from
		/// different groups interleave by depth alone.
		/// </summary>
		private int AssetDepth(Asset a) => a.ParentAsset?.AssetId is Guid p ? 1 + AssetDepth(D.Assets.First(x => x.AssetId == p)) : 0;

		/// <summary>Due when it has a frequency and no value within that many days.</summary>
		private static DateTime? NeededDate(int? frequency, DateTime? lastValue) =>
			frequency == null ? (DateTime?)null : lastValue?.AddDays(frequency.Value) ?? DateTime.MinValue;

		/// <summary>
		/// With frequency 30 and a last value at noon on day 1, the due date is noon on day 31 and
		/// the flag is true from then; no frequency gives a null date and false, and a frequency
		/// with no value yet gives DateTime.MinValue, due at once. The link row is changed in
		/// place.
		/// </summary>
		private static bool SetNeeded(MobileAssetMeasurementType t)
		{
			t.ValueNeededDate = NeededDate(t.FrequencyNeeded, t.LastValueDate);
			return t.HasValueNeeded = t.ValueNeededDate <= DateTime.UtcNow;
		}

		/// <summary>
		/// Same rule for form links as in the example above.
		/// </summary>
		private static bool SetNeeded(MobileAssetFormType t)
		{
			t.ValueNeededDate = NeededDate(t.FrequencyNeeded, t.LastValueDate);
			return t.HasValueNeeded = t.ValueNeededDate <= DateTime.UtcNow;
		}

		/// <summary>
		/// Works bottom-up: non-deleted children get their flags first, then the asset is due when
		/// one of its own links or any child is, so a due measurement three levels down marks each
		/// ancestor. HasChildren counts non-deleted children only.
		/// </summary>
		private void SetFlags(MobileAsset a)
		{
			var children = D.Assets.Where(c => !c.IsDeleted && c.ParentAsset?.AssetId == a.AssetId).ToList();
			children.ForEach(SetFlags);
			// Every link row must carry its Asset; || skips the children's flags when one of the
			// asset's own links is already due.
			a.HasMeasurementValueNeeded = D.AssetMeasurementTypes.Any(t => t.Asset.AssetId == a.AssetId && SetNeeded(t)) || children.Any(c => c.HasMeasurementValueNeeded);
			a.HasFormValueNeeded = D.AssetFormTypes.Any(t => t.Asset.AssetId == a.AssetId && SetNeeded(t)) || children.Any(c => c.HasFormValueNeeded);
			a.HasChildren = children.Count > 0;
		}

		private void SetFlags(MobileAssetGroup g)
		{
			var groups = D.AssetGroups.Where(c => !c.IsDeleted && c.ParentGroup?.AssetGroupId == g.AssetGroupId).ToList();
			groups.ForEach(SetFlags);
			// Only assets without a parent asset count here, since a child asset's state already
			// reaches its top asset through that asset's SetFlags.
			var assets = D.Assets.Where(a => !a.IsDeleted && a.ParentAsset == null && a.AssetGroup?.AssetGroupId == g.AssetGroupId).ToList();
			assets.ForEach(SetFlags);
			g.HasMeasurementValueNeeded = groups.Any(c => c.HasMeasurementValueNeeded) || assets.Any(a => a.HasMeasurementValueNeeded);
			g.HasFormValueNeeded = groups.Any(c => c.HasFormValueNeeded) || assets.Any(a => a.HasFormValueNeeded);
		}

		#endregion

		#region Upload

		/// <summary>Applies one uploaded row and answers with the row as stored (a new one under a new
		/// server id); null when the kind or the asset is unknown.</summary>
		private object Upload(string kind, string body, MobileUser user)
		{
			// Each kind reads its row from the body and Save decides insert, replace or delete;
			// measurements and forms then push their date onto the asset's link row.
			switch (kind)
			{
				case "Measurements":
					var m = Save(D.Measurements, JsonConvert.DeserializeObject<MobileMeasurement>(body), x => x.MeasurementId, (x, id) => x.MeasurementId = id, user);
					// A kept measurement moves the last value date of the link for its asset and
					// measurement type; a deleted one leaves that date alone.
					if (!m.IsDeleted)
						Touch(D.AssetMeasurementTypes.FirstOrDefault(t => t.Asset.AssetId == m.Asset.AssetId && t.MeasurementType.MeasurementTypeId == m.MeasurementType.MeasurementTypeId), m.EffectiveDate, user);
					return new ApiResponse<MobileMeasurement>(m);
				case "Notes":
					return new ApiResponse<MobileNote>(Save(D.Notes, JsonConvert.DeserializeObject<MobileNote>(body), x => x.NoteId, (x, id) => x.NoteId = id, user));
				case "Attachments":
					var a = JsonConvert.DeserializeObject<MobileAttachment>(body);
					// The bytes are kept out of Data, and so out of the data file, and written to
					// the files folder under the attachment's id, which is known only after Save
					// gives a new row its server id.
					var content = a.Content;
					a.Content = null;
					a = Save(D.Attachments, a, x => x.AttachmentId, (x, id) => x.AttachmentId = id, user);
					// Set on the first upload only; a later upload keeps it if the client sends it
					// back.
					a.UploadDate ??= DateTime.UtcNow;
					if (content != null && !a.IsDeleted) File.WriteAllBytes(_store.FilePath(a.AttachmentId.Value), content);
					return new ApiResponse<MobileAttachment>(a);
				case "Forms":
					var f = JsonConvert.DeserializeObject<MobileForm>(body);
					// Each value's field becomes the server's field of that form type, matched by
					// id, so stored values carry the full field; an unknown field keeps what the
					// client sent.
					var fields = D.FormTypes.FirstOrDefault(x => x.FormTypeId == f.FormType?.FormTypeId)?.Fields ?? new List<FormTypeField>();
					foreach (var v in f.Values ?? new List<FormFieldValue>())
					{
						v.FormTypeField = fields.FirstOrDefault(x => x.FormTypeFieldId == v.FormTypeField?.FormTypeFieldId) ?? v.FormTypeField;
						// A value without an id gets one here, because its file content is stored
						// under that id.
						v.FormFieldValueId ??= Guid.NewGuid();
						if (v.FileContent != null) File.WriteAllBytes(_store.FilePath(v.FormFieldValueId.Value), v.FileContent);
						v.FileContent = null;
					}
					f = Save(D.Forms, f, x => x.FormId, (x, id) => x.FormId = id, user);
					if (!f.IsDeleted)
						Touch(D.AssetFormTypes.FirstOrDefault(t => t.Asset.AssetId == f.Asset.AssetId && t.FormType.FormTypeId == f.FormType.FormTypeId), f.EffectiveDate, user);
					return new ApiResponse<MobileForm>(f);
				case "Tasks":
					var t = JsonConvert.DeserializeObject<MobileTask>(body);
					foreach (var ta in t.Attachments ?? new List<TaskAttachment>())
					{
						// Same for task attachments: an id is given before the content is stored
						// under it, and the bytes never reach Data.
						ta.TaskAttachmentId ??= Guid.NewGuid();
						if (ta.Content != null) File.WriteAllBytes(_store.FilePath(ta.TaskAttachmentId.Value), ta.Content);
						ta.Content = null;
						ta.SourceSystemId = null;
					}
					t = Save(D.Tasks, t, x => x.TaskId, (x, id) => x.TaskId = id, user);
					// True only when the list holds at least one attachment; a null list compares
					// false.
					t.HasTaskAttachments = t.Attachments?.Count > 0;
					return new ApiResponse<MobileTask>(t);
				case "Properties":
					var p = JsonConvert.DeserializeObject<MobileProperty>(body);
					// One property per asset and type: an upload for the pair replaces the one stored.
					if (!p.IsDeleted)
						D.Properties.RemoveAll(x => x.PropertyId != p.PropertyId && x.Asset.AssetId == p.Asset.AssetId && x.PropertyType.PropertyTypeId == p.PropertyType.PropertyTypeId);
					// The pair rule above removes only rows with other ids, so a property uploaded
					// again under its own id is replaced by Save as usual.
					return new ApiResponse<MobileProperty>(Save(D.Properties, p, x => x.PropertyId, (x, id) => x.PropertyId = id, user));
				case "AssetLocations":
					var loc = JsonConvert.DeserializeObject<UpdateAssetLocationParameters>(body);
					// These kinds change one field of an existing asset in place; an unknown id or
					// an asset of another company gives null and so 404.
					return UpdateAsset(loc.AssetId, x => x.WellKnownText = loc.WellKnownText, user);
				case "AssetBarcodes":
					var code = JsonConvert.DeserializeObject<UpdateAssetBarcodeParameters>(body);
					return UpdateAsset(code.AssetId, x => x.Barcode = code.Barcode, user);
			}
			// An unknown kind gives null, which the caller answers with 404 without writing the
			// file.
			return null;
		}

		private object UpdateAsset(Guid assetId, Action<MobileAsset> change, MobileUser user)
		{
			var asset = D.Assets.FirstOrDefault(x => x.AssetId == assetId && x.CompanyId == user.CompanyId);
			if (asset == null) return null;
			change(asset);
			Stamp(asset, user);
			// Recomputes the asset's due flags and its children's, so the answer carries current
			// flags.
			SetFlags(asset);
			return new ApiResponse<MobileAsset>(asset);
		}

		/// <summary>A new row gets a new server id; a deleted one stays as a deleted row so that other
		/// devices learn of it.</summary>
		private T Save<T>(List<T> rows, T row, Func<T, Guid?> id, Action<T, Guid?> setId, MobileUser user)
			where T : DalrenixXamarinEntity, IMobileSyncEntity
		{
			// The stored row must match both the id and the user's company; a row with that id in
			// another company counts as not found.
			var existing = rows.FirstOrDefault(r => id(r) == id(row) && r.CompanyId == user.CompanyId);
			// A deletion marks and stamps the stored row instead of removing it, so it goes out on
			// the next incremental download; deleting an unknown row stores nothing and echoes the
			// row back.
			if (row.IsDeleted)
			{
				if (existing == null) return row;
				existing.IsDeleted = true;
				Stamp(existing, user);
				return existing;
			}
			// An update replaces the stored object with the uploaded one, with no merge of fields;
			// a row not found that is neither new nor without an id is stored under the id it
			// brought.
			if (existing != null)
				rows.Remove(existing);
			else if (row.IsNew || id(row) == null)
				setId(row, Guid.NewGuid());
			// Cleared so the stored row and the answer no longer read as new, and a later upload
			// of the same row is an update.
			row.IsNew = false;
			Stamp(row, user);
			// The row goes to the end of the list, so an updated row moves after all others.
			rows.Add(row);
			return row;
		}

		/// <summary>A new value on an asset moves its due date, so the link row counts as changed.</summary>
		private static void Touch(DalrenixXamarinEntity link, DateTime? effectiveDate, MobileUser user)
		{
			// No link for the asset and type leaves nothing to move.
			if (link == null) return;
			// The link must be one of the two link types; any other type fails the cast.
			var last = link is AssetMeasurementType amt ? amt.LastValueDate : ((AssetFormType)link).LastValueDate;
			// Only a later value moves the date; an older one leaves it, yet the link is still
			// stamped and so sent again on the next incremental sync.
			if (last == null || effectiveDate > last)
			{
				// Kept in UTC, to match the UtcNow comparison in SetNeeded.
				if (link is AssetMeasurementType m) m.LastValueDate = effectiveDate?.ToUniversalTime();
				else ((AssetFormType)link).LastValueDate = effectiveDate?.ToUniversalTime();
			}
			Stamp(link, user);
		}

		#endregion

		#region Files

		/// <summary>
		/// Reads the whole file into memory and writes it in one call; a missing file answers 404
		/// with no body.
		/// </summary>
		private async Task SendFile(HttpContext ctx, Guid id, string contentType)
		{
			var path = _store.FilePath(id);
			if (!File.Exists(path)) { await Status(ctx, HttpStatusCode.NotFound); return; }
			ctx.Response.ContentType = contentType;
			await ctx.Response.Body.WriteAsync(await File.ReadAllBytesAsync(path));
		}

		private async Task ReceiveFile(HttpContext ctx, Guid id)
		{
			using var buffer = new MemoryStream();
			// The body is buffered whole first, so an upload that fails while reading leaves the
			// stored file as it was.
			await ctx.Request.Body.CopyToAsync(buffer);
			// Overwrites any content stored under the id, whether or not a row with that id
			// exists.
			await File.WriteAllBytesAsync(_store.FilePath(id), buffer.ToArray());
			lock (D)
			{
				var attachment = D.Attachments.FirstOrDefault(a => a.AttachmentId == id);
				// Only attachment rows record a size; a task attachment id finds none and only its
				// file changes. FileSize is set without Stamp, so an incremental download does not
				// resend the row for it.
				if (attachment != null) attachment.FileSize = buffer.Length;
				_store.Save();
			}
			await Json(ctx, new ApiResponse<long>(buffer.Length));
		}

		/// <summary>A PNG of at most 200 pixels a side, for stored content that decodes as an image.</summary>
		private async Task Preview(HttpContext ctx, Guid id)
		{
			var path = _store.FilePath(id);
			// No file, or content SkiaSharp cannot decode, gives a null bitmap and 404.
			using var bitmap = File.Exists(path) ? SKBitmap.Decode(path) : null;
			if (bitmap == null) { await Status(ctx, HttpStatusCode.NotFound); return; }
			// The longer side goes to 200 and the other in proportion, never up: 1600×1200 gives
			// scale 0.125 and 200×150, while 150×100 keeps scale 1; sides are truncated and at
			// least 1 pixel.
			float scale = Math.Min(1f, 200f / Math.Max(bitmap.Width, bitmap.Height));
			using var scaled = bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))), new SKSamplingOptions(SKFilterMode.Linear));
			using var png = scaled.Encode(SKEncodedImageFormat.Png, 100);
			ctx.Response.ContentType = "image/png";
			await ctx.Response.Body.WriteAsync(png.ToArray());
		}

		/// <summary>The form's type, asset, date and each field's label and value, one line each.</summary>
		private async Task Pdf(HttpContext ctx, Guid formId)
		{
			byte[] pdf;
			lock (D)
			{
				// A deleted form counts as not found.
				var form = D.Forms.FirstOrDefault(f => f.FormId == formId && !f.IsDeleted);
				if (form == null) pdf = null;
				else
				{
					var type = D.FormTypes.FirstOrDefault(t => t.FormTypeId == form.FormType.FormTypeId);
					var asset = D.Assets.FirstOrDefault(a => a.AssetId == form.Asset.AssetId);
					// Four header lines: the type's name, or Form when the type is unknown, the
					// asset's name, the date to the minute and a blank line.
					var lines = new List<string> { type?.Name ?? "Form", $"Asset: {asset?.Name}", $"Date: {form.EffectiveDate:yyyy-MM-dd HH:mm}", "" };
					// Fields in DisplayOrder; a field without a value still gets its label line
					// with nothing after it.
					foreach (var field in (type?.Fields ?? new List<FormTypeField>()).OrderBy(x => x.DisplayOrder))
					{
						var value = form.Values?.FirstOrDefault(v => v.FormTypeField?.FormTypeFieldId == field.FormTypeFieldId);
						// A multi-line value is split so each text line is drawn on its own, the
						// first after the label; an attachment field shows its file name instead.
						lines.AddRange($"{field.Label ?? field.Name}: {(field.IsAttachment ? value?.FileName : value?.ValueText)}".Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
					}
					var builder = new PdfDocumentBuilder();
					var font = builder.AddStandard14Font(Standard14Font.Helvetica);
					var page = builder.AddPage(PageSize.A4);
					// Lines start 800 points up the A4 page, about 842 tall, at 40 from the left
					// and step down 18, so 45 lines fit, down to y 8; later lines fall below the
					// page, as no second page is added.
					double y = 800;
					foreach (var line in lines)
					{
						page.AddText(line, 12, new PdfPoint(40, y), font);
						y -= 18;
					}
					// The PDF is built inside the lock and written to the response only after the
					// lock is left.
					pdf = builder.Build();
				}
			}
			if (pdf == null) { await Status(ctx, HttpStatusCode.NotFound); return; }
			ctx.Response.ContentType = "application/pdf";
			await ctx.Response.Body.WriteAsync(pdf);
		}

		#endregion
	}
}
