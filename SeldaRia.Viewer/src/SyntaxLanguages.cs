/*
 * Maps a file name to a SyntaxLanguage, and gives each language a LanguageSpec that holds its
 * comment markers, string delimiters, word sets and lexing style. Detect lowercases the name and
 * drops any directory part. It then tries exact whole-name rules, then a few prefix and suffix
 * rules, then the final extension, and returns null when nothing matches. Spec builds a language's
 * spec through MakeSpec on its first request and caches it in a dictionary guarded by a lock, so
 * each language is built once and later requests reuse the stored value. Title gives a display
 * name and falls back to the enum member's own name for members it does not list.
 */
using System;
using System.Collections.Generic;

namespace SeldaRia.Viewer;

/// <summary>
/// Detects the language from a file name + the per-language highlighting specification.
/// </summary>
public static class SyntaxLanguages
{
    /// <summary>
    /// Human-readable name for the status bar.
    /// </summary>
    public static string Title(this SyntaxLanguage l) => l switch
    {
        SyntaxLanguage.Cpp => "C++",
        SyntaxLanguage.ObjC => "Objective-C",
        SyntaxLanguage.CSharp => "C#",
        SyntaxLanguage.FSharp => "F#",
        SyntaxLanguage.JavaScript => "JavaScript",
        SyntaxLanguage.TypeScript => "TypeScript",
        SyntaxLanguage.Sql => "SQL",
        SyntaxLanguage.Xml => "HTML / XML",
        SyntaxLanguage.Css => "CSS",
        SyntaxLanguage.Scss => "SCSS / Less",
        SyntaxLanguage.Json => "JSON",
        SyntaxLanguage.Yaml => "YAML",
        SyntaxLanguage.Toml => "TOML",
        SyntaxLanguage.Ini => "INI / Config",
        SyntaxLanguage.Php => "PHP",
        SyntaxLanguage.Hcl => "HCL / Terraform",
        SyntaxLanguage.Latex => "LaTeX",
        SyntaxLanguage.VB => "Visual Basic",
        SyntaxLanguage.Matlab => "MATLAB",
        SyntaxLanguage.OCaml => "OCaml",
        SyntaxLanguage.GraphQL => "GraphQL",
        SyntaxLanguage.CMake => "CMake",
        SyntaxLanguage.PowerShell => "PowerShell",
        SyntaxLanguage.Plain => "Plain Text",
        _ => l.ToString(),
    };

    /// <summary>
    /// Detects the language from the file name.
    /// </summary>
    public static SyntaxLanguage? Detect(string name)
    {
        // Lowercasing with the invariant culture makes every comparison below case-insensitive,
        // which is why every literal in both switches is lower case: "Makefile" and "MAKEFILE"
        // both become "makefile". The name must not be null, because ToLowerInvariant is called on
        // it directly.
        var n = name.ToLowerInvariant();
        // Strip any archive-entry directory portion.
        var slash = Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\'));
        // Both '/' and '\\' count as separators, so "docs/Makefile" and "docs\\Makefile" both
        // reduce to "makefile". A name ending in a separator leaves an empty base name, which
        // matches no rule below and returns null.
        var baseName = slash >= 0 ? n.Substring(slash + 1) : n;

        // Whole-file-name rules first (Dockerfile, Makefile, build files…).
        switch (baseName)
        {
            // Exact names are checked before any extension. Many of them have no extension, and
            // others would be misread: "cmakelists.txt" would otherwise reach the plain-text "txt"
            // case, and ".gitignore" would be looked up by the extension "gitignore", which no
            // case lists.
            case "dockerfile" or "containerfile": return SyntaxLanguage.Dockerfile;
            case "makefile" or "gnumakefile" or "bsdmakefile": return SyntaxLanguage.Makefile;
            case "cmakelists.txt": return SyntaxLanguage.CMake;
            case "rakefile" or "fastfile" or "brewfile" or "vagrantfile" or "gemfile" or "podfile" or "guardfile": return SyntaxLanguage.Ruby;
            case "jenkinsfile": return SyntaxLanguage.Groovy;
            // Only the exact name "build" maps to Python. "build.gradle" has a different base name
            // and is decided later by its "gradle" extension, which gives Groovy.
            case "sconstruct" or "workspace" or "snakefile" or "build": return SyntaxLanguage.Python;
            // These dot-leading shell startup files must be matched by full name, because their
            // text after the dot (for example "zshrc") is not an extension the switch below knows.
            case ".bashrc" or ".bash_profile" or ".zshrc" or ".zshenv" or ".zprofile" or ".profile" or "pkgbuild": return SyntaxLanguage.Shell;
            case ".gitignore" or ".gitattributes" or ".gitmodules" or ".gitconfig" or ".npmignore" or ".npmrc" or ".dockerignore" or ".editorconfig" or ".env" or "procfile": return SyntaxLanguage.Ini;
            // Only bare names are plain here. "readme.md" does not equal "readme", so it goes on
            // to the extension switch and becomes Markdown.
            case "license" or "licence" or "copying" or "notice" or "authors" or "readme" or "changelog" or "todo": return SyntaxLanguage.Plain;
        }
        // Catches variants such as ".env.local" and ".env.production". A bare ".env" was already
        // matched above, and a name like "prod.env" still reaches Ini through the "env" extension
        // case.
        if (baseName.StartsWith(".env.")) return SyntaxLanguage.Ini;
        // Handles names such as "dockerfile.dev" and "app.dockerfile". Their extensions, "dev" and
        // "dockerfile", appear in no case below, so without this line both would return null.
        if (baseName.StartsWith("dockerfile.") || baseName.EndsWith(".dockerfile")) return SyntaxLanguage.Dockerfile;

        // Only the text after the last dot counts. "archive.tar.gz" yields "gz" and returns null,
        // and ".vimrc" yields "vimrc" and becomes Vim. A name with no dot gets an empty extension,
        // which matches no case.
        var dot = baseName.LastIndexOf('.');
        var ext = dot >= 0 ? baseName.Substring(dot + 1) : "";
        switch (ext)
        {
            case "swift": return SyntaxLanguage.Swift;
            // ---- C family ----
            case "c" or "h": return SyntaxLanguage.C;
            // Lowercasing means ".C", ".H" and ".CPP" are folded before this point, so an
            // upper-case ".C" file lands in the C case above, not here.
            case "cpp" or "cc" or "cxx" or "c++" or "hpp" or "hh" or "hxx" or "ipp" or "tpp" or "ino" or "cu" or "cuh" or "metal": return SyntaxLanguage.Cpp;
            // "m" always selects Objective-C. MATLAB is only detected through the separate
            // "matlab" extension further down.
            case "m" or "mm": return SyntaxLanguage.ObjC;
            // ---- .NET ----
            case "cs" or "csx" or "cake": return SyntaxLanguage.CSharp;
            // ---- JVM ----
            case "java" or "jav": return SyntaxLanguage.Java;
            case "kt" or "kts": return SyntaxLanguage.Kotlin;
            case "scala" or "sc" or "sbt": return SyntaxLanguage.Scala;
            case "groovy" or "gradle" or "gvy": return SyntaxLanguage.Groovy;
            // ---- Systems ----
            case "go": return SyntaxLanguage.Go;
            case "rs": return SyntaxLanguage.Rust;
            case "zig" or "zon": return SyntaxLanguage.Zig;
            case "dart": return SyntaxLanguage.Dart;
            // ---- Scripting ----
            case "py" or "pyw" or "pyi" or "pyx" or "gyp" or "bzl" or "star" or "rpy": return SyntaxLanguage.Python;
            case "rb" or "rbw" or "rake" or "gemspec" or "ru" or "erb" or "podspec" or "jbuilder": return SyntaxLanguage.Ruby;
            case "php" or "php3" or "php4" or "php5" or "phtml" or "phps": return SyntaxLanguage.Php;
            // A bare ".t" extension is claimed by Perl here.
            case "pl" or "pm" or "psgi" or "pod" or "t": return SyntaxLanguage.Perl;
            case "lua" or "luau" or "rockspec": return SyntaxLanguage.Lua;
            // Because of the earlier lowercasing, ".R", ".r" and ".Rprofile" (extension
            // "rprofile") all land here.
            case "r" or "rprofile": return SyntaxLanguage.R;
            case "jl": return SyntaxLanguage.Julia;
            case "sh" or "bash" or "zsh" or "ksh" or "csh" or "tcsh" or "fish" or "bats" or "command" or "tool" or "ebuild": return SyntaxLanguage.Shell;
            case "ps1" or "psm1" or "psd1": return SyntaxLanguage.PowerShell;
            case "bat" or "cmd": return SyntaxLanguage.Plain; // no batch lexer; plain keeps the file readable & editable
            // ---- Web / markup / data ----
            case "js" or "mjs" or "cjs" or "jsx" or "es6" or "jsm" or "gs": return SyntaxLanguage.JavaScript;
            case "ts" or "tsx" or "mts" or "cts": return SyntaxLanguage.TypeScript;
            case "sql" or "psql" or "pgsql" or "mysql" or "ddl" or "dml" or "hql" or "cql": return SyntaxLanguage.Sql;
            // The when guard covers every pattern in this case but only restricts "config", since
            // ext != "config" is true for every other listed extension. A ".config" file becomes
            // XML only when it ends in ".exe.config" or is exactly "web.config" or "app.config".
            // Otherwise the guard fails, matching carries on to later cases, and "nginx.config"
            // reaches the Ini case below.
            case "html" or "htm" or "xhtml" or "xml" or "svg" or "xsd" or "xsl" or "xslt" or "plist" or "entitlements" or "xib" or "storyboard"
              or "vue" or "svelte" or "rss" or "atom" or "opml" or "csproj" or "fsproj" or "vcxproj" or "props" or "targets" or "config"
              or "manifest" or "pom" or "nuspec" or "resx" or "xaml" or "kml" or "gpx" or "wsdl"
              or "jsp" or "aspx" or "cshtml" or "razor" or "hbs" or "handlebars" or "mustache" or "twig" or "liquid" or "njk" or "astro"
              when ext != "config" || baseName.EndsWith(".exe.config") || baseName == "web.config" || baseName == "app.config":
                return SyntaxLanguage.Xml;
            case "css": return SyntaxLanguage.Css;
            case "scss" or "sass" or "less" or "styl" or "pcss": return SyntaxLanguage.Scss;
            case "json" or "geojson" or "topojson" or "jsonc" or "json5" or "jsonl" or "ndjson" or "webmanifest" or "har" or "ipynb" or "babelrc" or "eslintrc" or "prettierrc" or "jsonld": return SyntaxLanguage.Json;
            case "yaml" or "yml": return SyntaxLanguage.Yaml;
            // TOML and lock files share a case and then split. ".toml" is always TOML.
            // "cargo.lock" and "poetry.lock", whose base names start with "cargo" or "poetry", are
            // TOML too. Any other ".lock", such as "composer.lock", is treated as JSON.
            case "toml" or "lock": return (ext == "lock" && !baseName.StartsWith("cargo") && !baseName.StartsWith("poetry")) ? SyntaxLanguage.Json : SyntaxLanguage.Toml;
            // The "config" pattern here only receives the ".config" files rejected by the XML
            // guard above, because that case is tested first.
            case "ini" or "cfg" or "conf" or "properties" or "prop" or "env" or "reg" or "inf" or "editorconfig" or "gitconfig" or "npmrc" or "pylintrc" or "flake8" or "cnf" or "htaccess" or "nginx" or "tmux" or "rc" or "desktop" or "service" or "config":
                return SyntaxLanguage.Ini;
            case "md" or "markdown" or "mdown" or "mdx" or "mkd" or "mkdn" or "rmd":
                return SyntaxLanguage.Markdown;
            // ---- build / config ----
            case "make" or "mk" or "mak": return SyntaxLanguage.Makefile;
            case "cmake": return SyntaxLanguage.CMake;
            // ---- functional / other ----
            case "hs" or "lhs": return SyntaxLanguage.Haskell;
            case "ex" or "exs" or "eex" or "heex" or "leex": return SyntaxLanguage.Elixir;
            case "erl" or "hrl": return SyntaxLanguage.Erlang;
            // Several Lisp-family extensions, such as "scm", "rkt", "lisp" and "el", share the
            // Clojure spec, and its keyword list includes words from those dialects.
            case "clj" or "cljs" or "cljc" or "edn" or "fnl" or "scm" or "ss" or "rkt" or "lisp" or "lsp" or "el": return SyntaxLanguage.Clojure;
            case "ml" or "mli": return SyntaxLanguage.OCaml;
            case "fs" or "fsx" or "fsi": return SyntaxLanguage.FSharp;
            case "nim" or "nims" or "nimble": return SyntaxLanguage.Nim;
            case "proto": return SyntaxLanguage.Protobuf;
            case "graphql" or "gql" or "graphqls": return SyntaxLanguage.GraphQL;
            case "tf" or "tfvars" or "hcl" or "nomad": return SyntaxLanguage.Hcl;
            case "nix": return SyntaxLanguage.Nix;
            case "tex" or "sty" or "cls" or "bib" or "ltx" or "dtx": return SyntaxLanguage.Latex;
            case "diff" or "patch" or "rej": return SyntaxLanguage.Diff;
            // Generic output extensions "out" and "err" are treated as logs alongside "log".
            case "log" or "out" or "err": return SyntaxLanguage.Log;
            case "vb" or "vbs" or "bas" or "frm" or "vba": return SyntaxLanguage.VB;
            case "matlab": return SyntaxLanguage.Matlab;
            // "s" and "inc" are claimed by Assembly, so any file with those extensions is
            // highlighted with the assembler word list.
            case "s" or "asm" or "nasm" or "inc": return SyntaxLanguage.Assembly;
            case "vim" or "vimrc": return SyntaxLanguage.Vim;
            // ---- always-text extensions: plain text ----
            case "txt" or "text" or "me" or "1st" or "nfo" or "asc" or "csv" or "tsv" or "srt" or "vtt" or "ass" or "ssa"
              or "pem" or "crt" or "cer" or "key" or "pub" or "strings" or "sbv" or "sub" or "webvtt" or "list" or "readme"
              or "license" or "gitkeep": return SyntaxLanguage.Plain;
        }
        // Null means that no rule matched. This differs from Plain, which is returned only for the
        // names and extensions listed explicitly.
        return null;
    }

    // ===================================================================================
    // Language specifications
    // ===================================================================================

    private static readonly Dictionary<SyntaxLanguage, LanguageSpec> Specs = [];
    /// <summary>
    /// Splits a space-separated word list into a set, skipping runs of spaces; duplicate words
    /// collapse into one entry. The set uses the default case-sensitive string comparer, so "NULL"
    /// and "null" are distinct entries unless both are listed.
    /// </summary>
    private static HashSet<string> W(string s) { var h = new HashSet<string>(); foreach (var x in s.Split(' ', StringSplitOptions.RemoveEmptyEntries)) h.Add(x); return h; }

    /// <summary>
    /// Returns the cached spec for a language and builds it on first use.
    /// </summary>
    public static LanguageSpec Spec(this SyntaxLanguage l)
    {
        // The whole lookup and any MakeSpec call run under this lock, so two threads asking for
        // the same language at once cannot both build and insert it.
        lock (Specs)
        {
            // On a miss the spec is built and stored in one statement, and later calls for the
            // same language return the stored value without rebuilding it.
            if (!Specs.TryGetValue(l, out var s)) Specs[l] = s = MakeSpec(l);
            return s;
        }
    }

    /// <summary>
    /// Builds a spec for one language. Each call creates fresh word sets through W, so the Specs
    /// cache is what keeps this to one build per language. Languages without their own case, such
    /// as Plain, fall through to the default Plain-style spec.
    /// </summary>
    private static LanguageSpec MakeSpec(SyntaxLanguage l)
    {
        string[] sl = ["//"]; var bl = new (string Open, string Close)[] { ("/*", "*/") };
        // dq and sq take the same third and fourth arguments and differ only in their delimiter.
        var dq = new StringRule("\"", "\"", true, false);
        var sq = new StringRule("'", "'", true, false);
        // dqq repeats dq's delimiter and third argument but passes true as the fourth. Only Rust,
        // CMake and Nix use it.
        var dqq = new StringRule("\"", "\"", true, true);

        switch (l)
        {
            // Swift's triple-quote rule comes before dq, and dq's opener is a prefix of it. '@' is
            // set as the attribute prefix and '#' as a variable prefix.
            case SyntaxLanguage.Swift:
                return new LanguageSpec
                {
                    LineComments = sl,
                    BlockComments = bl,
                    Strings = [new("\"\"\"", "\"\"\"", true, true), dq],
                    Keywords = W("associatedtype class deinit enum extension fileprivate func import init inout internal let open operator private precedencegroup protocol public rethrows static struct subscript typealias var break case catch continue default defer do else fallthrough for guard if in repeat return throw switch where while as is try throws async await actor some any self Self super convenience dynamic final indirect lazy mutating nonmutating optional override required unowned weak willSet didSet get set consuming borrowing sending nonisolated isolated macro package each"),
                    Types = W("Int Int8 Int16 Int32 Int64 UInt UInt8 UInt16 UInt32 UInt64 Double Float Bool String Character Void Array Dictionary Set Optional Any AnyObject Never Error Data URL Date"),
                    Constants = W("true false nil"), CapitalizedTypes = true, AttributePrefix = '@', VariablePrefixes = ['#']
                };

            // ---- C / C++ / Objective-C ------------------------------------------------------
            case SyntaxLanguage.C or SyntaxLanguage.Cpp or SyntaxLanguage.ObjC:
                {
                    // The C keywords form the base set. kw is a new set on every call, so the
                    // UnionWith calls below only grow this language's copy.
                    var kw = W("auto break case char const continue default do double else enum extern float for goto if inline int long register restrict return short signed sizeof static struct switch typedef union unsigned void volatile while _Bool _Complex bool");
                    // The test is l != C, so both C++ and Objective-C receive the C++ word list;
                    // Objective-C files therefore also highlight "template" and "namespace".
                    if (l != SyntaxLanguage.C)
                        kw.UnionWith(W("alignas alignof and asm catch class constexpr consteval constinit const_cast decltype delete dynamic_cast explicit export friend mutable namespace new noexcept not operator or private protected public reinterpret_cast static_assert static_cast template this thread_local throw try typeid typename using virtual xor override final co_await co_return co_yield concept requires"));
                    // Objective-C directives are stored as whole words that include the '@', for
                    // example "@interface".
                    if (l == SyntaxLanguage.ObjC)
                        kw.UnionWith(W("@interface @implementation @end @property @synthesize @protocol @class @selector @encode @autoreleasepool @try @catch @finally @import self super id instancetype nonatomic atomic strong weak copy assign readonly readwrite nullable nonnull"));
                    // The Types and Constants sets are the same for all three languages, so C
                    // files also highlight names such as "vector", "NSString" and "nullptr".
                    // Capitalized-type and '@' attribute handling are turned on only for
                    // Objective-C.
                    return new LanguageSpec
                    {
                        LineComments = sl, BlockComments = bl, Strings = [dq, sq], Keywords = kw,
                        Types = W("size_t ssize_t int8_t int16_t int32_t int64_t uint8_t uint16_t uint32_t uint64_t uintptr_t intptr_t wchar_t char16_t char32_t std string vector map unordered_map shared_ptr unique_ptr NSString NSObject NSArray NSDictionary NSInteger NSUInteger CGFloat BOOL"),
                        Constants = W("true false NULL nullptr nil YES NO"),
                        CapitalizedTypes = l == SyntaxLanguage.ObjC, AttributePrefix = l == SyntaxLanguage.ObjC ? '@' : (char?)null,
                        PreprocessorHash = true
                    };
                }

            // ---- C# -------------------------------------------------------------------------
            case SyntaxLanguage.CSharp:
                {
                    // The spec starts with the shared comment markers, and the remaining
                    // properties are assigned one by one before it is returned.
                    var stringsCSharp = new LanguageSpec { LineComments = sl, BlockComments = bl };
                    // The verbatim-string rule opens with @" and passes false as its third
                    // argument, unlike dq.
                    var atStr = new StringRule("@\"", "\"", false, true);
                    var sst = new StringRule("\"\"\"", "\"\"\"", true, true);
                    // The order is verbatim, triple-quoted, then dq and sq. The triple-quote
                    // opener begins with dq's opener and is placed ahead of it.
                    StringRule[] cs = [atStr, sst, dq, sq];
                    stringsCSharp.Strings = cs;
                    // Contextual words such as "var", "record", "when" and "file" sit in the same
                    // set as reserved keywords.
                    stringsCSharp.Keywords = W("abstract as base break case catch checked class const continue default delegate do else enum event explicit extern finally fixed for foreach goto if implicit in interface internal is lock namespace new operator out override params private protected public readonly ref return sealed sizeof stackalloc static struct switch this throw try typeof unchecked unsafe using virtual volatile while async await var dynamic get set init record yield where when with nameof partial required file global");
                    stringsCSharp.Types = W("bool byte char decimal double float int long object sbyte short string uint ulong ushort void");
                    stringsCSharp.Constants = W("true false null");
                    stringsCSharp.CapitalizedTypes = true;
                    stringsCSharp.PreprocessorHash = true;
                    return stringsCSharp;
                }

            // ---- JVM family -----------------------------------------------------------------
            case SyntaxLanguage.Java or SyntaxLanguage.Kotlin or SyntaxLanguage.Scala or SyntaxLanguage.Groovy:
                {
                    // Java's keywords are the base for all four JVM languages, and Kotlin, Scala
                    // and Groovy add theirs on top. Words already present, such as "var", "sealed"
                    // or "yield", collapse in the set.
                    var kw = W("abstract assert break case catch class const continue default do else enum extends final finally for goto if implements import instanceof interface native new package private protected public return static strictfp super switch synchronized this throw throws transient try volatile while var record sealed permits yield");
                    if (l == SyntaxLanguage.Kotlin) kw.UnionWith(W("fun val var when is in as object companion data inline infix internal lateinit open operator out override reified suspend tailrec typealias vararg by constructor init get set where crossinline noinline actual expect"));
                    if (l == SyntaxLanguage.Scala) kw.UnionWith(W("def val var object trait case match with yield lazy implicit given using then extension type sealed override forSome"));
                    if (l == SyntaxLanguage.Groovy) kw.UnionWith(W("def as in trait"));
                    // Every JVM language gets the triple-double-quote, dq and sq rules. Only
                    // Groovy also gets a triple-single-quote rule, which is appended after sq.
                    StringRule[] tq = l == SyntaxLanguage.Groovy ? [new("\"\"\"", "\"\"\"", true, true), dq, sq, new("'''", "'''", true, true)] : [new("\"\"\"", "\"\"\"", true, true), dq, sq];
                    // A single Types set mixes Java primitives with Kotlin and Scala names such as
                    // "Unit", "Any" and "Nothing", so all four languages share it.
                    return new LanguageSpec
                    {
                        LineComments = sl, BlockComments = bl, Strings = tq, Keywords = kw,
                        Types = W("boolean byte char double float int long short void String Object Integer Long Boolean Unit Any Nothing Int Array List Map Set"),
                        Constants = W("true false null"), CapitalizedTypes = true, AttributePrefix = '@',
                    };
                }

            // ---- Go ------------------------------------------------------------------------
            case SyntaxLanguage.Go:
                {
                    var go = new LanguageSpec
                    {
                        LineComments = sl, BlockComments = bl
                    };
                    // The backtick rule passes false as its third argument, like C#'s verbatim
                    // rule, and is listed first.
                    var bt = new StringRule("`", "`", false, true);
                    StringRule[] gs = [bt, dq, sq];
                    go.Strings = gs;
                    go.Keywords = W("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var");
                    go.Types = W("bool byte complex64 complex128 error float32 float64 int int8 int16 int32 int64 rune string uint uint8 uint16 uint32 uint64 uintptr any comparable");
                    // "iota" sits with the literal constants true, false and nil.
                    go.Constants = W("true false nil iota");
                    return go;
                }

            // ---- Rust, Zig -----------------------------------------------------------------
            case SyntaxLanguage.Rust:
                // The raw-string rule opening with r#" and closing with "# comes before dqq, and
                // sq is kept as well. Some, None, Ok and Err are in Constants, and '#' is the
                // attribute prefix.
                return new LanguageSpec
                {
                    LineComments = sl, BlockComments = bl, Strings = [new("r#\"", "\"#", false, true), dqq, sq],
                    Keywords = W("as async await break const continue crate dyn else enum extern fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait type unsafe use where while macro_rules union yield"),
                    Types = W("i8 i16 i32 i64 i128 isize u8 u16 u32 u64 u128 usize f32 f64 bool char str String Vec Option Result Box Rc Arc HashMap HashSet"),
                    Constants = W("true false None Some Ok Err"), CapitalizedTypes = true, AttributePrefix = '#'
                };
            // Zig sets no BlockComments. Its third string rule opens at two backslashes and closes
            // at a newline. '@' is the attribute prefix.
            case SyntaxLanguage.Zig:
                return new LanguageSpec
                {
                    LineComments = sl, Strings = [dq, sq, new("\\\\", "\n", false, false)],
                    Keywords = W("addrspace align allowzero and anyframe anytype asm async await break callconv catch comptime const continue defer else enum errdefer error export extern fn for if inline linksection noalias noinline nosuspend opaque or orelse packed pub resume return struct suspend switch test threadlocal try union unreachable usingnamespace var volatile while"),
                    Types = W("i8 i16 i32 i64 i128 isize u8 u16 u32 u64 u128 usize f16 f32 f64 f128 bool void noreturn type anyerror comptime_int comptime_float"),
                    Constants = W("true false null undefined"), AttributePrefix = '@'
                };

            // ---- Dart ----------------------------------------------------------------------
            case SyntaxLanguage.Dart:
                {
                    // Like C# and Go, the spec starts with the comment markers, and the rest is
                    // assigned afterwards.
                    var dart = new LanguageSpec
                    {
                        LineComments = sl,
                        BlockComments = bl
                    };
                    var tq3 = new StringRule("'''", "'''", true, true);
                    var tq33 = new StringRule("\"\"\"", "\"\"\"", true, true);
                    // Both triple-quote rules are listed before dq and sq, whose openers are
                    // prefixes of them.
                    StringRule[] dn = [tq3, tq33, dq, sq];
                    dart.Strings = dn;
                    // "void" and "dynamic" are in Keywords, and "dynamic" also appears in Types.
                    dart.Keywords = W("abstract as assert async await break case catch class const continue covariant default deferred do dynamic else enum export extends extension external factory final finally for get hide if implements import in interface is late library mixin new on operator part required rethrow return set show static super switch sync this throw try typedef var void while with yield sealed base");
                    dart.Types = W("int double num bool String List Map Set Future Stream Object dynamic Never");
                    dart.Constants = W("true false null");
                    dart.CapitalizedTypes = true;
                    dart.AttributePrefix = '@';
                    return dart;
                }

            // ---- Scripting -----------------------------------------------------------------
            case SyntaxLanguage.Python:
            {
                // Python uses only the "#" line comment and no block comments.
                var py = new LanguageSpec
                {
                    LineComments  = ["#"]
                };
                var t     = new StringRule("\"\"\"", "\"\"\"", true, true);
                var s     = new StringRule("'''",   "'''",   true, true);
                // The two triple-quote rules come before dq and sq, whose openers are their first
                // characters.
                StringRule[] pys = [t, s, dq, sq];
                py.Strings = pys;
                // "print", "self" and "cls" are in the keyword set alongside the reserved words.
                py.Keywords        = W("and as assert async await break class continue def del elif else except finally for from global if import in is lambda nonlocal not or pass raise return try while with yield match case type print self cls");
                py.Types    = W("int float str bool list dict set tuple bytes object type complex frozenset bytearray range Exception");
                py.Constants   = W("True False None NotImplemented Ellipsis");
                py.CapitalizedTypes = true;
                // '@' is set as the attribute prefix.
                py.AttributePrefix  = '@';
                return py;
            }

            // Ruby gets "#" line comments plus "=begin"/"=end" block comments.
            case SyntaxLanguage.Ruby:
            {
                var rb = new LanguageSpec
                {
                    LineComments  = ["#"],
                    BlockComments = new[] { ("=begin", "=end") }
                };
                // A backtick rule follows dq and sq, using the same third and fourth arguments as
                // dq.
                StringRule[] rbs = [dq, sq, new("`", "`", true, false)];
                rb.Strings   = rbs;
                // The list contains "defined?" with its question mark, which is one of the
                // characters given to IdentExtra below.
                rb.Keywords  = W("alias and begin break case class def defined? do else elsif end ensure for if in module next not or redo rescue retry return self super then undef unless until when while yield require require_relative include extend attr_reader attr_writer attr_accessor private protected public lambda proc raise puts");
                rb.Constants = W("true false nil");
                rb.CapitalizedTypes = true;
                // Both '@' and '$' are variable prefixes.
                rb.VariablePrefixes = ['@', '$'];
                rb.IdentExtra = ['?', '!'];
                return rb;
            }

            // PHP accepts both "//" and "#" line comments. Its constants list each value in both
            // cases, because the sets are case-sensitive and CaseInsensitive is not set here.
            case SyntaxLanguage.Php:
                return new LanguageSpec
                {
                    LineComments = ["//", "#"], BlockComments = bl, Strings = [dq, sq],
                    Keywords = W("abstract and array as break callable case catch class clone const continue declare default do echo else elseif empty enddeclare endfor endforeach endif endswitch endwhile enum extends final finally fn for foreach function global goto if implements include include_once instanceof insteadof interface isset list match namespace new or print private protected public readonly require require_once return static switch throw trait try unset use var while xor yield"),
                    Types = W("int float bool string array object mixed void iterable never self parent"),
                    Constants = W("true false null TRUE FALSE NULL"), CapitalizedTypes = true, VariablePrefixes = ['$']
                };

            // Perl has three variable prefixes, '$', '@' and '%', and no block comments.
            case SyntaxLanguage.Perl:
                return new LanguageSpec
                {
                    LineComments = ["#"], Strings = [dq, sq, new("`", "`", true, false)],
                    Keywords = W("my our local sub if elsif else unless while until for foreach do last next redo return use no require package BEGIN END print printf say die warn eval defined undef shift push pop splice keys values each scalar ref bless and or not qw"),
                    VariablePrefixes = ['$', '@', '%']
                };

            // The block-comment opener "--[[" begins with the "--" line-comment opener. The "[["
            // "]]" string rule passes false as its third argument.
            case SyntaxLanguage.Lua:
                return new LanguageSpec
                {
                    LineComments = ["--"], BlockComments = [("--[[", "]]")], Strings = [new("[[", "]]", false, true), dq, sq],
                    Keywords = W("and break do else elseif end for function goto if in local not or repeat return then until while self"),
                    Constants = W("true false nil"),
                };

            // R lists T and F as constants next to TRUE and FALSE, and adds '.' to IdentExtra.
            case SyntaxLanguage.R:
                return new LanguageSpec
                {
                    LineComments  = ["#"], Strings = [dq, sq],
                    Keywords      = W("if else repeat while function for in next break return library require switch"),
                    Constants     = W("TRUE FALSE NULL NA NaN Inf NA_integer_ NA_real_ NA_character_ T F"),
                    IdentExtra    = ['.']
                };

            // Julia's "#=" block opener begins with its "#" line marker, and '@' is the attribute
            // prefix.
            case SyntaxLanguage.Julia:
                return new LanguageSpec
                {
                    LineComments = ["#"], BlockComments = [("#=", "=#")], Strings = [new("\"\"\"", "\"\"\"", true, true), dq, sq],
                    Keywords = W("baremodule begin break catch const continue do else elseif end export finally for function global if import let local macro module quote return struct try using while where mutable abstract primitive type"),
                    Constants = W("true false nothing missing Inf NaN"), CapitalizedTypes = true, AttributePrefix = '@'
                };

            // Shell builtins such as "echo", "cd" and "test" are in the keyword set, '$' is the
            // variable prefix and '-' is added to IdentExtra.
            case SyntaxLanguage.Shell:
                return new LanguageSpec
                {
                    LineComments = ["#"], Strings = [dq, sq, new("`", "`", true, false)],
                    Keywords = W("if then else elif fi case esac for select while until do done in function time coproc return exit break continue local export readonly declare typeset unset shift source alias echo printf read cd set eval exec trap test"),
                    Constants = W("true false"), VariablePrefixes = ['$'], IdentExtra = ['-']
                };

            // PowerShell constants are stored with their '$', as in "$true". The keyword list is
            // lower case, and CaseInsensitive is set.
            case SyntaxLanguage.PowerShell:
                return new LanguageSpec
                {
                    LineComments = ["#"], BlockComments = [("<#", "#>")], Strings = [dq, sq],
                    Keywords = W("begin break catch class continue data define do dynamicparam else elseif end enum exit filter finally for foreach from function hidden if in param process return static switch throw trap try until using var while workflow"),
                    Constants = W("$true $false $null"), VariablePrefixes = ['$'], IdentExtra = ['-'], CaseInsensitive = true
                };

            // ---- Web -----------------------------------------------------------------------
            case SyntaxLanguage.JavaScript or SyntaxLanguage.TypeScript:
            {
                // The JavaScript words are the base set for both languages, and TypeScript adds
                // its own below. "as" appears in both lists and ends up once in the set.
                var kw = W("break case catch class const continue debugger default delete do else export extends finally for function if import in instanceof let new of return static super switch this throw try typeof var void while with yield async await get set from as");
                if (l == SyntaxLanguage.TypeScript)
                    kw.UnionWith(W("abstract any as asserts boolean declare enum implements infer interface is keyof module namespace never number object private protected public readonly require satisfies string symbol type undefined unique unknown override accessor"));
                // The backtick rule passes true as its fourth argument, as the triple-quote rules
                // do. '$' is added to IdentExtra and '@' is the attribute prefix.
                return new LanguageSpec
                {
                    LineComments  = sl,
                    BlockComments = bl,
                    Strings       = [dq, sq, new("`", "`", true, true)],
                    Keywords      = kw,
                    Types         = W("Array Object String Number Boolean Promise Map Set Date RegExp Error JSON Math Symbol BigInt Record Partial Readonly"),
                    Constants     = W("true false null undefined NaN Infinity"),
                    CapitalizedTypes = true,
                    AttributePrefix  = '@',
                    IdentExtra    = ['$']
                };
            }

            // SQL has "--" and "#" line comments, with single quotes first in Strings. All word
            // lists are lower case, and CaseInsensitive is set.
            case SyntaxLanguage.Sql:
                return new LanguageSpec
                {
                    LineComments = ["--", "#"], BlockComments = bl, Strings = [sq, dq, new("`", "`", true, false)],
                    Keywords = W("select from where and or not insert into values update set delete create table index view drop alter add column primary key foreign references unique default null check constraint join inner left right outer full cross on as group by order having limit offset union all distinct case when then else end exists in between like ilike is asc desc begin commit rollback transaction trigger procedure function returns return declare if while loop with recursive over partition window pragma explain analyze vacuum replace temp temporary using natural cascade grant revoke database schema sequence autoincrement rowid without glob match escape collate conflict ignore abort fail do nothing returning cast"),
                    Types = W("int integer bigint smallint tinyint real double float decimal numeric varchar char text blob boolean date time timestamp datetime json jsonb uuid serial bytea"),
                    Constants = W("true false null current_timestamp current_date current_time"), CaseInsensitive = true
                };

            // Only Style is set, so every other property keeps LanguageSpec's defaults.
            case SyntaxLanguage.Xml:
                return new LanguageSpec { Style = LexStyle.Markup };

            // CSS and SCSS/Less share one spec. Only SCSS gets "//" line comments and the '$' and
            // '@' variable prefixes; plain CSS gets empty arrays for both.
            case SyntaxLanguage.Css or SyntaxLanguage.Scss:
            {
                // "!important" is the only keyword and includes its '!'. '-' is added to
                // IdentExtra.
                var css = new LanguageSpec
                {
                    Style        = LexStyle.Css,
                    LineComments = l == SyntaxLanguage.Scss ? sl : [],
                    BlockComments = bl,
                    Strings      = [dq, sq],
                    Keywords     = W("!important"),
                    VariablePrefixes = l == SyntaxLanguage.Scss ? ['$', '@'] : [],
                    IdentExtra   = ['-']
                };
                return css;
            }

            case SyntaxLanguage.Json:
                return new LanguageSpec
                {
                    LineComments = ["//"], BlockComments = bl,
                    Strings = [new("\"", "\"", true, false)],
                    Constants = W("true false null"), JsonKeys = true
                };

            // Besides true, false and null, the YAML constants include yes, no, on, off,
            // capitalized forms and "~".
            case SyntaxLanguage.Yaml:
                return new LanguageSpec { Style = LexStyle.Yaml, LineComments = ["#"], Constants = W("true false null yes no on off True False Null ~") };

            // TOML and INI share one Ini-style spec, with "#" and ";" both as line comments.
            case SyntaxLanguage.Toml or SyntaxLanguage.Ini:
                return new LanguageSpec { Style = LexStyle.Ini, LineComments = ["#", ";"], Constants = W("true false yes no on off") };

            // Only Style is set.
            case SyntaxLanguage.Markdown:
                return new LanguageSpec { Style = LexStyle.Markdown };

            // Instructions are listed in upper case plus lower-case forms of a few of them. The
            // sets are case-sensitive and CaseInsensitive is not set, so other lower-case
            // instructions are not in the set.
            case SyntaxLanguage.Dockerfile:
                return new LanguageSpec
                {
                    LineComments = ["#"], Strings = [dq, sq],
                    Keywords = W("FROM RUN CMD LABEL MAINTAINER EXPOSE ENV ADD COPY ENTRYPOINT VOLUME USER WORKDIR ARG ONBUILD STOPSIGNAL HEALTHCHECK SHELL AS from run cmd copy add env arg"),
                    VariablePrefixes = ['$']
                };

            // Special targets are stored with their leading dot, as in ".PHONY". '-' is added to
            // IdentExtra.
            case SyntaxLanguage.Makefile:
                return new LanguageSpec
                {
                    LineComments = ["#"], Strings = [dq, sq],
                    Keywords = W("ifeq ifneq ifdef ifndef else endif include define endef export unexport override private vpath .PHONY .DEFAULT .SUFFIXES"),
                    VariablePrefixes = ['$'], IdentExtra = ['-']
                };

            // CMake uses only the dqq string rule. Its commands are in lower case and its scope
            // words such as PUBLIC in upper case, and CaseInsensitive is set.
            case SyntaxLanguage.CMake:
                return new LanguageSpec
                {
                    LineComments = ["#"], Strings = [dqq],
                    Keywords = W("cmake_minimum_required project add_executable add_library target_link_libraries target_include_directories target_compile_options set if else elseif endif foreach endforeach while endwhile function endfunction macro endmacro include find_package option message install add_subdirectory list string file return PUBLIC PRIVATE INTERFACE"),
                    VariablePrefixes = ['$'], CaseInsensitive = true
                };

            // Haskell uses "--" and "{-" "-}" comments, with '\'' in IdentExtra. True, False,
            // Nothing, Just, Left and Right are listed as constants.
            case SyntaxLanguage.Haskell:
                return new LanguageSpec
                {
                    LineComments = ["--"], BlockComments = [("{-", "-}")], Strings = [dq],
                    Keywords = W("case class data default deriving do else foreign if import in infix infixl infixr instance let module newtype of then type where forall mdo family role pattern qualified as hiding"),
                    Constants = W("True False Nothing Just Left Right"), CapitalizedTypes = true, IdentExtra = ['\'']
                };

            // Elixir's triple-quote rule precedes dq and sq. '@' is the attribute prefix, and '?'
            // and '!' are added to IdentExtra.
            case SyntaxLanguage.Elixir:
                return new LanguageSpec
                {
                    LineComments = ["#"], Strings = [new("\"\"\"", "\"\"\"", true, true), dq, sq],
                    Keywords = W("def defp defmodule defprotocol defimpl defmacro defmacrop defstruct defguard defexception defdelegate do end fn if else unless case cond with for receive try catch rescue after raise quote unquote import require alias use when and or not in"),
                    Constants = W("true false nil"), CapitalizedTypes = true, AttributePrefix = '@', IdentExtra = ['?', '!']
                };

            // Erlang uses "%" line comments and only a double-quote string rule. ok and error are
            // listed as constants.
            case SyntaxLanguage.Erlang:
                return new LanguageSpec
                {
                    LineComments = ["%"], Strings = [dq],
                    Keywords = W("after and andalso band begin bnot bor bsl bsr bxor case catch cond div end fun if let not of or orelse receive rem try when xor module export import record define"),
                    Constants = W("true false undefined ok error")
                };

            // The Clojure spec also serves the Lisp-family extensions mapped to it, so Scheme and
            // Emacs Lisp words such as "define" and "defun" sit in its keywords. IdentExtra has
            // seven symbol characters, '-', '?', '!', '*', '>', '<' and '/'.
            case SyntaxLanguage.Clojure:
                return new LanguageSpec
                {
                    LineComments = [";"], Strings = [new("\"", "\"", true, true)],
                    Keywords = W("def defn defn- defmacro defmulti defmethod defprotocol defrecord deftype defonce fn let letfn if if-not when when-not cond case do loop recur try catch finally throw ns require import use quote var new and or not lambda define setq defun progn"),
                    Constants = W("true false nil t"), IdentExtra = ['-', '?', '!', '*', '>', '<', '/']
                };

            // OCaml and F# share "(*" "*)" block comments and one keyword list that mixes both
            // languages. Only F# gets "//" line comments.
            case SyntaxLanguage.OCaml or SyntaxLanguage.FSharp:
                return new LanguageSpec
                {
                    LineComments = l == SyntaxLanguage.FSharp ? ["//"] : [],
                    BlockComments = [("(*", "*)")], Strings = [dq],
                    Keywords = W("and as assert begin class constraint do done downto else end exception external for fun function functor if in include inherit initializer lazy let match method module mutable new object of open or private rec sig struct then to try type val virtual when while with member override abstract interface namespace use yield async"),
                    Constants = W("true false None Some unit"), CapitalizedTypes = true
                };

            // Like the other languages built in steps, Nim starts with "#" and "#[" "]#" comment
            // markers.
            case SyntaxLanguage.Nim:
            {
                var nim = new LanguageSpec
                {
                    LineComments = ["#"],
                    BlockComments = [("#[", "]#")]
                };
                var t = new StringRule("\"\"\"", "\"\"\"", true, true);
                // The triple-quote rule is listed before dq and sq.
                StringRule[] ns = [t, dq, sq];
                nim.Strings = ns;
                nim.Keywords = W("addr and as asm bind block break case cast concept const continue converter defer discard distinct div do elif else end enum except export finally for from func if import in include interface is isnot iterator let macro method mixin mod nil not notin object of or out proc ptr raise ref return shl shr static template try tuple type using var when while xor yield");
                nim.Constants = W("true false nil");
                nim.CapitalizedTypes = true;
                return nim;
            }

            case SyntaxLanguage.Protobuf:
                // Protobuf uses C-style comments and both quote rules, plus scalar field types in
                // Types.
                return new LanguageSpec { LineComments = sl, BlockComments = bl, Strings = [dq, sq], Keywords = W("syntax package import option message enum service rpc returns repeated optional required oneof map reserved extend stream public weak to max edition"), Types = W("double float int32 int64 uint32 uint64 sint32 sint64 fixed32 fixed64 sfixed32 sfixed64 bool string bytes"), Constants = W("true false"), CapitalizedTypes = true };

            // GraphQL's triple-quote rule precedes dq. '@' is the attribute prefix and '$' the
            // variable prefix.
            case SyntaxLanguage.GraphQL:
                return new LanguageSpec
                {
                    LineComments = ["#"], Strings = [new("\"\"\"", "\"\"\"", true, true), dq],
                    Keywords = W("query mutation subscription fragment on type interface union enum input scalar schema extend implements directive repeatable"),
                    Constants = W("true false null"), CapitalizedTypes = true, AttributePrefix = '@', VariablePrefixes = ['$']
                };

            // HCL accepts both "#" and "//" line comments, plus C-style block comments.
            case SyntaxLanguage.Hcl:
                return new LanguageSpec
                {
                    LineComments = ["#", "//"], BlockComments = bl, Strings = [dq],
                    Keywords = W("resource data variable output locals module provider terraform backend required_providers for_each count depends_on lifecycle dynamic content for in if"),
                    Constants = W("true false null")
                };

            // The '' rule passes false as its third argument and is listed before dqq. '-' is
            // added to IdentExtra.
            case SyntaxLanguage.Nix:
                return new LanguageSpec
                {
                    LineComments = ["#"], BlockComments = bl, Strings = [new("''", "''", false, true), dqq],
                    Keywords = W("let in with rec inherit if then else assert import builtins or"),
                    Constants = W("true false null"), IdentExtra = ['-']
                };

            // Strings and Constants are explicitly empty, and '\\' is the only variable prefix.
            case SyntaxLanguage.Latex:
                return new LanguageSpec { LineComments = ["%"], Strings = [], Constants = [], VariablePrefixes = ['\\'] };

            // Only the Diff style is set.
            case SyntaxLanguage.Diff:
                return new LanguageSpec { Style = LexStyle.Diff };

            // Only the Log style is set.
            case SyntaxLanguage.Log:
                return new LanguageSpec { Style = LexStyle.Log };

            // VB has two line-comment markers, "'" and "REM " with a trailing space. Its single
            // string rule passes false for both arguments. The keyword list is lower case, and
            // CaseInsensitive is set.
            case SyntaxLanguage.VB:
                return new LanguageSpec { LineComments = ["'", "REM "], Strings = [new("\"", "\"", false, false)],
                    Keywords = W("and as boolean byref byte byval call case catch class const continue date decimal declare default dim do double each else elseif end enum error event exit false finally for friend function get handles if implements imports in inherits integer interface is let lib like long loop me mod module new next not nothing object of on option optional or overrides private property protected public raiseevent readonly redim resume return select set shared short single static step stop string structure sub then throw to true try type typeof until variant wend when while with xor"),
                    Constants = W("true false nothing"), CaseInsensitive = true };

            // Unlike sq, the single-quote rule here passes false as its third argument. "%{" "%}"
            // block comments begin with the "%" line marker. pi, Inf, NaN and eps are listed as
            // constants.
            case SyntaxLanguage.Matlab:
                return new LanguageSpec { LineComments = ["%"], BlockComments = [("%{", "%}")], Strings = [new("'", "'", false, false), dq],
                    Keywords = W("break case catch classdef continue else elseif end for function global if otherwise parfor persistent return spmd switch try while"),
                    Constants = W("true false pi Inf NaN eps") };

            // Assembly accepts three line-comment markers, ";", "#" and "//". Its mnemonics and
            // dot-directives are stored in lower case, and CaseInsensitive is set.
            case SyntaxLanguage.Assembly:
                return new LanguageSpec { LineComments = [";", "#", "//"], BlockComments = bl, Strings = [dq, sq],
                    Keywords = W("mov add sub mul div inc dec push pop call ret jmp je jne jz jnz jg jl jge jle cmp test and or xor not shl shr lea nop int syscall ldr str b bl bx cbz cbnz adr adrp stp ldp section global extern db dw dd dq resb .text .data .bss .globl .section .align"),
                    CaseInsensitive = true };

            // A double quote starts a line comment, and strings are single-quoted only.
            case SyntaxLanguage.Vim:
                return new LanguageSpec { LineComments = ["\""], Strings = [new("'", "'", true, false)],
                    Keywords = W("set let if else elseif endif for endfor while endwhile function endfunction call return map nmap vmap imap noremap nnoremap inoremap vnoremap autocmd augroup syntax highlight command execute source"),
                    VariablePrefixes = ['$'] };

            // Detect never returns Email, so this spec is produced only when a caller passes Email
            // in directly.
            case SyntaxLanguage.Email:
                return new LanguageSpec { Style = LexStyle.Email };

            // Plain and every other member without its own case get a spec with only the Plain
            // style set.
            default:
                return new LanguageSpec { Style = LexStyle.Plain };
        }
    }
}
