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

/// <summary>Which way a transfer moves the bytes — local to cloud, or the reverse.</summary>
public enum TransferDirection { Upload, Download }
