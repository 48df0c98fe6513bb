/*
 * Checks that TagComparer orders tags by their leading number, then by their letters, so "10"
 * sorts last.
 */
using FENVALIN.Lib;

namespace FENVALIN.Tests;

public class TagComparerTests
{
    [Fact]
    public void Tags_sort_by_number_then_letters()
    {
        var tags = new List<string> { "2a", "10", "1a", "2", "1", "2aa" };
        tags.Sort(new TagComparer());
        Assert.Equal(new[] { "1", "1a", "2", "2a", "2aa", "10" }, tags);
    }
}
