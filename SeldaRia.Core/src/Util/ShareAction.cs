using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace SeldaRia.Core.Util;

/// <summary>What the app does with a pending share link: open it or save it. This only carries the decision.</summary>
public enum ShareAction { Open, Save }
