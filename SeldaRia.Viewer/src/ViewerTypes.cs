namespace SeldaRia.Viewer;

/// <summary>What a file is, as far as the viewer cares: which pane shows it.</summary>
public enum ViewerKind
{
    Image, Svg, Pdf, Text, Markdown, Json, Plist, Xml, Yaml, Csv, Office, Rtf, Archive, Epub, Font, Model,
    Sqlite, Html, Email, Subtitle, Certificate, Hex, Video, Audio,
}

/// <summary>How a kind is shown: its own pane, its text, or its bytes. Normal is the kind's own pane.</summary>
public enum ViewerMode { Primary, Source, Hex, Normal = Primary }

/// <summary>What the viewer's chrome and keys ask of the pane on screen.</summary>
public enum ViewerCommand { Find, FindNext, FindPrevious, ZoomIn, ZoomOut, ZoomActual, ZoomFit, Print, Copy }

/// <summary>A pane the viewer shows: it answers commands and lets go of what it holds when replaced.</summary>
public interface IViewerPane
{
    /// <summary>False when the pane has nothing for this command.</summary>
    bool Handle(ViewerCommand command);
    void Release();
}

/// <summary>What a node of a JSON, XML, YAML or plist tree holds.</summary>
public enum TreeKind { Object, Array, String, Number, Bool, Null, Date, Data, Element, Attribute, Text, Comment }

/// <summary>The family of scanner a language uses; Code is the default.</summary>
public enum LexStyle { Code, Plain, Css, Markup, Markdown, Yaml, Ini, Diff, Log, Email }

/// <summary>The multi-line construct a line ends inside, if any.</summary>
public enum LexKind { Plain, BlockComment, String, MarkupComment, Cdata, Fence, EmailBody, Normal = Plain }

public enum SyntaxLanguage
{
    Plain, Assembly, C, CMake, CSharp, Clojure, Cpp, Css, Dart, Diff, Dockerfile, Elixir, Email, Erlang, FSharp, Go,
    GraphQL, Groovy, Haskell, Hcl, Ini, Java, JavaScript, Json, Julia, Kotlin, Latex, Log, Lua, Makefile, Markdown,
    Matlab, Nim, Nix, OCaml, ObjC, Perl, Php, PowerShell, Protobuf, Python, R, Ruby, Rust, Scala, Scss, Shell, Sql,
    Swift, Toml, TypeScript, VB, Vim, Xml, Yaml, Zig,
}

/// <summary>A document turned into HTML for the reader, its plain text, and a note on what was left out.</summary>
public sealed record DocPage(string Html, string Text, string? Note);

/// <summary>One worksheet: its rows of cell text, each row's number in the sheet, and the widest row.</summary>
public sealed record Sheet(string Name, List<string[]> Rows, List<int> RowNumbers, int MaxCol);

/// <summary>One caption: start and end in seconds, its text, and the ASS style or VTT cue settings.</summary>
public sealed record SubtitleCue(int Index, double Start, double End, string Text, string Style, string Settings);
