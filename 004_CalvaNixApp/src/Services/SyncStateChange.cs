/*
 * Records for a profile's site sync-state change and for a file's relative and remote paths in
 * flight.
 */
using System;

using CalvaNix.Core.Model;

namespace CalvaNix.App.Services;

public sealed record SyncStateChange(Guid ProfileId, Guid SiteId, SiteSyncState State, string? Error);

public sealed record SyncFileInFlight(Guid ProfileId, string RelativePath, string RemotePath);
