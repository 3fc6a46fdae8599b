using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Takes the scope user's desktop screenshot lists (one document a computer, a JSON array of image
/// names) out of the store; their images are uploaded again afterwards.
/// </summary>
public class ScreenshotsDownloadService
{
    public const string DesktopScreenshotListsSetName = "desktopScreenshotLists";

    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;

    public ScreenshotsDownloadService(UserContext userContext, DocumentDatabase documentDatabase)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
    }

    public async Task<ScreenshotsDownloadResult> DownloadDesktopScreenshotListsAsync(CancellationToken cancellationToken)
    {
        var images = _documentDatabase.GetUserDocuments(DesktopScreenshotListsSetName, _userContext.UserId)
            .SelectMany(list => JsonConvert.DeserializeObject<string[]>(list.Content)!.Select(image => new ScreenshotImage(list.Key, image)))
            .ToArray();
        await _documentDatabase.RemoveUserDocumentsAsync(DesktopScreenshotListsSetName, _userContext.UserId);
        return new ScreenshotsDownloadResult(images);
    }
}
