/*
 * Batches are cut only at lines holding GO alone, whatever the case, spacing or trailing comment;
 * GO inside a word or a string never splits, and empty batches are dropped.
 */
using Boost.App.Core.Services;

namespace Boost.Tests.App;

public class SqlResourceReaderTests
{
    [Fact]
    public async Task SplitSqlBatches_SplitsOnGoLinesOnly()
    {
        var batches = await SqlResourceReader.SplitSqlBatches("CREATE TABLE A (GOAL int)\r\nGO\r\n\r\ngo -- next\nSELECT 'GO'\n  GO  \n");
        Assert.Equal(["CREATE TABLE A (GOAL int)", "SELECT 'GO'"], batches);
    }
}
