using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldaRia.Core.Api;
using SeldaRia.Core.Transfers;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Sync;

/// <summary>
/// What a sync root reports about itself right now. <see cref="Off"/> means sync is off;
/// <see cref="Idle"/> is "on and settled" — nothing to do.
/// </summary>
public enum SyncStatusKind { Off, Idle, Scanning, Syncing, Paused, NeedsConfirmation, Offline, Error }
