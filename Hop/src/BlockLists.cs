/*
 * Builds the site blockers from list files in a Blocking folder beside the executable. The public
 * suffix data feeds one SiteDomains, and the same instance is both given to the HostBlocker and
 * returned.
 */
using Hop.Core;
namespace Hop;
/// <summary>
/// The ad-host and privacy lists are joined into one host sequence. A missing file counts as having
/// no lines.
/// </summary>
public static class BlockLists { public static (HostBlocker Blocker, SiteDomains Sites) Load(){ var directory=Path.Combine(AppContext.BaseDirectory,"Blocking"); var suffixes=new SiteDomains(Read(Path.Combine(directory,"PublicSuffixList.dat"))); return (new HostBlocker(Read(Path.Combine(directory,"ad-hosts.txt")).Concat(Read(Path.Combine(directory,"privacy-network-observed.txt"))),suffixes),suffixes); } public static string NoticesPath=>Path.Combine(AppContext.BaseDirectory,"Blocking","BlockingRuleNotices.txt"); static IEnumerable<string> Read(string path)=>File.Exists(path)?File.ReadLines(path):Array.Empty<string>();
}
