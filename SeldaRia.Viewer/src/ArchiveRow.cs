/*
 * Holds one archive listing row and works out how much packing shrank it.
 */
namespace SeldaRia.Viewer;

// <why>Typed archive row.</why>
public sealed record ArchiveRow(
	string Name,
	string Path,
	bool IsDirectory,
	long Size,
	long Packed,
	System.DateTime? Modified,
	int Items,
	ArchiveEntryInfo Entry)
{
	/// <summary>
	/// Size 200 and Packed 50 give 0.75; the value is null unless Packed is above zero and below
	/// Size.
	/// </summary>
	public double? Ratio => Size > 0 && Packed > 0 && Packed < Size
		? 1d - ((double)Packed / Size)
		: null;
}
