/*
 * Describes a database table or view, with its optional row count.
 */
using SeldaRia.Core;
using SeldaRia.UI;
using Microsoft.Data.Sqlite;
using Windows.Storage;

namespace SeldaRia.Viewer;

public sealed record SqlTable(string Name, string Type, string Sql) { public long? Rows { get; set; } }
