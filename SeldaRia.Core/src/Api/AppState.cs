using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldaRia.Core.Api;

/// <summary>The kind of a file-list row, as the web app names it (<c>file.kind</c>).</summary>
public enum FileCategory { Folder, Video, Image, Audio, Document, Archive, Other }

/// <summary>The reasons a file report can carry.</summary>
public enum ReportReason { Copyright, ChildSafety, Sexual, Violence, Privacy, Spam, Other }
