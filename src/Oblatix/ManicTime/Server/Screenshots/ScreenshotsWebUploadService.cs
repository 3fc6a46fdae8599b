/*
 * Writes one desktop screenshot list document for each computer the scope's user still owns in the
 * computers table. Each document holds that computer's image names as a JSON array sorted
 * descending, stamped with the current UTC time. Images whose computer is not among the user's are
 * dropped.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Stores desktop screenshot lists again for the computers the scope's user still has, latest image first.
/// </summary>
public class ScreenshotsWebUploadService
{
    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;
    private readonly ServerDatabase _database;
    private readonly TimeProvider _timeProvider;

    public ScreenshotsWebUploadService(UserContext userContext, DocumentDatabase documentDatabase, ServerDatabase database, TimeProvider timeProvider)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
        _database = database;
        _timeProvider = timeProvider;
    }

    public Task UploadScreenshotsAndSelectLatestAsync(ScreenshotImage[] images, CancellationToken cancellationToken)
    {
        // A set turns the owner check for each image into a lookup; when the user has no
        // computers, every image is skipped and nothing is saved.
        var computers = _database.Query("SELECT name FROM computers WHERE user_id = $user", r => ServerDatabase.Get<string>(r, "name"),
            ("$user", _userContext.UserId)).ToHashSet();
        foreach (var list in images.Where(a => computers.Contains(a.Computer)).GroupBy(a => a.Computer))
        {
            _documentDatabase.SaveUserDocument(ScreenshotsDownloadService.DesktopScreenshotListsSetName, list.Key, _userContext.UserId,
                JsonConvert.SerializeObject(list.Select(a => a.Image).OrderDescending()), _timeProvider.GetUtcNow().UtcDateTime);
        }

        return Task.CompletedTask;
    }
}
