using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.TableTypes;

namespace Privobex.ProGet.Feeds;

#pragma warning disable

/// <summary>
/// Abstracts away the way feed downloads are recorded and writes them in bulk when too many simulatanous writes occur.
/// </summary>
internal sealed class FeedDownloadRecorder
{
	/// <summary>
	/// Guards both the running task and the pending dictionary, which are read and swapped
	/// together.
	/// </summary>
	private readonly object stateLock = new();
	private readonly Dictionary<PendingRecord, RecordUpdate> pendingRecords = [];
	private Task updateTask;

	private FeedDownloadRecorder()
	{
	}

	/// <summary>
	/// Waits until all pending records have been submitted to the database. This should never be called within a web
	/// request, and ideally only in unit tests.
	/// </summary>
	public Task WaitForPendingAsync() => this.updateTask ?? Task.CompletedTask;

	public void RecordDownload(int feedId, PackageVersionId version)
	{
		lock (this.stateLock)
		{
			// The first download after an idle period is written at once; later ones pile up while
			// that write and any batch after it are running.
			if (this.updateTask is null || this.updateTask.IsCompleted)
			{
				// no updates are in progress, start a new one
				this.updateTask = CreateRecordDownloadAsync(feedId, version)
					.ContinueWith(this.SubmitPendingBatchAsync).Unwrap();
			}
			else
			{
				// update in progress, just add or update the download count
				if (this.pendingRecords.TryGetValue(new PendingRecord(feedId, version), out var download))
					download.Increment();
				else
					this.pendingRecords.Add(new PendingRecord(feedId, version), new RecordUpdate());
			}
		}
	}

	public static FeedDownloadRecorder Instance { get; } = new();

	private static async Task CreateRecordDownloadAsync(int feedId, PackageVersionId pver)
	{
		var nameId = pver.Name.Id ?? await DB.PackageNameIds_GetOrCreatePackageNameIdAsync(pver.Name.Type, pver.Name.Group, pver.Name.Name);
		if (nameId is not null)
		{
			var versionId = pver.Id ?? await DB.PackageVersionIds_GetOrCreatePackageVersionIdAsync(nameId, pver.Version, pver.Qualifier);
			if (versionId is not null)
			{
				await DB.FeedPackageVersions_RecordDownloadAsync(feedId, versionId, nameId);
			}
		}
	}

	/// <summary>
	/// Runs under the lock, so downloads arriving meanwhile wait and then see a running task and
	/// queue for the next batch.
	/// </summary>
	private Task SubmitPendingBatchAsync(object _)
	{
		lock (this.stateLock)
		{
			var records = new List<PackageDownloadEntry>();

			foreach (var download in this.pendingRecords)
			{
				var (feedId, version) = download.Key;

				// IDs are resolved synchronously here because the lock cannot be held across an
				// await.
				var nameId = version.Name.Id ?? DB.PackageNameIds_GetOrCreatePackageNameId(version.Name.Type, version.Name.Group, version.Name.Name);
				if (nameId is not null)
				{
					var versionId = version.Id ?? DB.PackageVersionIds_GetOrCreatePackageVersionId(nameId, version.Version, version.Qualifier);
					if (versionId is not null)
					{
						records.Add(new PackageDownloadEntry
						{
							Feed_Id = feedId,
							PackageVersion_Id = versionId.Value,
							PackageName_Id = nameId.Value,
							IncrementBy_Count = download.Value.IncrementBy,
							LastDownloaded_Date = download.Value.DownloadDate,
						});
					}
				}
			}

			// Cleared before the bulk write completes; entries whose IDs could not be resolved are
			// dropped with the rest.
			this.pendingRecords.Clear();

			return DB.FeedPackageVersions_RecordDownloadBulkAsync(records);
		}
	}

	/// <summary>
	/// Value-equal key, so downloads of the same feed and version share one entry.
	/// </summary>
	private readonly record struct PendingRecord(int FeedId, PackageVersionId version);

	private sealed class RecordUpdate
	{
#pragma warning disable IDE0251
		// because Increment() sets both properties, this: `public RecordUpdate() => this.Increment();`
		// gets syntax highlighted has a warning, it's wrong
		public RecordUpdate()
		{
			// A new entry already represents one download.
			this.IncrementBy = 1;
			this.DownloadDate = DateTime.UtcNow;
		}
#pragma warning restore IDE0251

		public int IncrementBy { get; private set; }
		public DateTime DownloadDate { get; private set; }

		public void Increment()
		{
			this.IncrementBy++;
			this.DownloadDate = DateTime.UtcNow;
		}
	}
}
