/*
 * Day groupings for history entries: today, yesterday, or anything earlier.
 */
namespace Hop.Core;
public enum HistoryBucket
{
    Today = 0,
    Yesterday = 1,
    Earlier = 2,
}
