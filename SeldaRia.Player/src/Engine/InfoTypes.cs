namespace SeldaRia.Player.Engine;

/// <summary>タイトル一覧の項目。</summary>
internal sealed record TitleInfo(int Index, double Duration, string Name, bool IsMenu);

/// <summary>番組選択肢の項目。</summary>
internal sealed record ProgramInfo(int GroupId, string Name, bool Selected, bool Scrambled);

/// <summary>音声出力デバイスの項目。</summary>
internal sealed record AudioDevice(string Id, string Name);
