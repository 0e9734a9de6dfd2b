using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaRia.Core.Api;
using SeldaRia.Core.Sync;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Transfers;

/// <summary>Where a transfer is in its life. <see cref="Done"/> / <see cref="Failed"/> / <see cref="Cancelled"/> are terminal.</summary>
public enum TransferState { Waiting, Running, Done, Failed, Cancelled }
