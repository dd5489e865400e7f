/*
 * Checks that MainForm's live-timing category cleanup merges spellings, blanks and null into
 * single names, and that the sort key orders classes fastest first.
 */
using System.Linq;
using TalvaVik;
using Xunit;

public class UiKitTests
{
    [Fact]
    public void LiveTimingCategories_GroupSpellingsAndSortFastestClassFirst()
    {
        var raw = new[] { "LMGT3", "Hypercar", "GT3", "LMH", " lmp2 ", null, "LMP2+", "Formula", "GTE" };
        var ordered = raw.Select(MainForm.CleanLiveTimingCategory).Distinct().OrderBy(MainForm.LiveTimingCategorySortKey).ToArray();
        Assert.Equal(new[] { "HYPERCAR", "LMP2+", "LMP2", "GTE", "LMGT3", "FORMULA", "AUTRE" }, ordered);
    }
}
