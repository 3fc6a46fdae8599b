/*
 * Merges a user's timeline into that user's server tag timeline and then deletes it. The service
 * checks the ManageTags permission, loads the source timeline, finds the owner's server tag
 * timeline, and rejects merging a timeline into itself. Tags are imported under a lock on the
 * target, then the source is deleted under its own lock.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    /// <summary>
    /// Plain data shape describing one timeline, its device and whether it may be deleted or
    /// merged.
    /// </summary>
    public class TimelineViewModel
    {
        public string Username { get; set; }
        public string TimelineKey { get; set; }
        public string SchemaName { get; set; }
        public string DisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public int CurrentChangeId { get; set; }
        public string Version { get; set; }
        public string DeviceDisplayName { get; set; }
        public bool CanDelete { get; set; }
        public bool CanMerge { get; set; }
    }

    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(
            ITimelineService timelineService,
            ServerTagTimelineService serverTagTimelineService,
            TagImportService tagImportService,
            TimelineLockService timelineLockService,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageTags);

            // The lookup uses CancellationToken.None, so cancelling the request does not interrupt
            // this first read; the later calls honour cancellationToken.
            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
            if (sourceTimeline == null)
                throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
            if (serverTagTimeline == null)
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

            // Without this check the import would read and write the same timeline and the delete
            // step would then remove the server tag timeline itself.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
                throw new OperationValidationException("Cannot merge same timeline!");

            // Each lock waits up to 10 seconds and is released at the end of its using block
            // before the next is taken, so the two timelines are never locked together.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                // The import runs first so the source's tags are copied before the source is
                // deleted below.
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Replace, cancellationToken).ConfigureAwait(false);
            }

            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
